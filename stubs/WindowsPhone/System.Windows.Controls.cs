// Stand-in for the Windows Phone 8 SDK (System.Windows.Controls, .Controls.Primitives, .Shapes): the
// controls, panels and popup that the library and its views use, without layout or rendering.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;

namespace System.Windows.Controls
{
    /// <summary>
    /// A control whose look comes from a template.
    /// </summary>
    public class Control : FrameworkElement
    {
        private UIElement templateRoot;

        /// <summary>
        /// The type whose style in Themes/Generic.xaml gives the control its template.
        /// </summary>
        protected object DefaultStyleKey { get; set; }

        /// <summary>
        /// Called after the template is applied.
        /// </summary>
        public virtual void OnApplyTemplate()
        {
        }

        /// <summary>
        /// The applied template's root.
        /// </summary>
        internal override IEnumerable<UIElement> LogicalChildren
        {
            get { return new[] { templateRoot }.Where(root => root != null); }
        }

        /// <summary>
        /// Applies the template of DefaultStyleKey's style from Themes/Generic.xaml in that type's
        /// assembly, then calls OnApplyTemplate.
        /// </summary>
        internal override void OnJoining()
        {
            var styleKey = DefaultStyleKey as Type;
            if (templateRoot != null || styleKey == null)
            {
                return;
            }
            templateRoot = XamlLoader.LoadTemplate(styleKey);
            Adopt(templateRoot);
            OnApplyTemplate();
        }

        /// <summary>
        /// The named element of the applied template, or null.
        /// </summary>
        protected DependencyObject GetTemplateChild(string childName)
        {
            object child = null;
            var root = templateRoot as FrameworkElement;
            if (root != null && root.NameScope != null)
            {
                root.NameScope.TryGetValue(childName, out child);
            }
            return child as DependencyObject;
        }
    }

    /// <summary>
    /// A control made of one view.
    /// </summary>
    public class UserControl : Control
    {
        private UIElement content;

        /// <summary>
        /// The view's root element.
        /// </summary>
        public UIElement Content
        {
            get { return content; }
            set
            {
                Release(content);
                content = value;
                Adopt(content);
            }
        }

        /// <summary>
        /// The view's root.
        /// </summary>
        internal override IEnumerable<UIElement> LogicalChildren
        {
            get { return new[] { content }.Where(child => child != null); }
        }
    }

    /// <summary>
    /// The children of a panel.
    /// </summary>
    public class UIElementCollection : Collection<UIElement>
    {
        private readonly UIElement owner;

        internal UIElementCollection(UIElement owner)
        {
            this.owner = owner;
        }

        /// <inheritdoc/>
        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            owner.Adopt(item);
        }

        /// <inheritdoc/>
        protected override void RemoveItem(int index)
        {
            var item = this[index];
            base.RemoveItem(index);
            owner.Release(item);
        }
    }

    /// <summary>
    /// An element with children.
    /// </summary>
    public class Panel : FrameworkElement
    {
        /// <summary>
        /// Creates an empty panel.
        /// </summary>
        public Panel()
        {
            Children = new UIElementCollection(this);
        }

        /// <summary>
        /// The panel's children.
        /// </summary>
        public UIElementCollection Children { get; private set; }

        /// <summary>
        /// The panel's background.
        /// </summary>
        public Brush Background { get; set; }

        /// <summary>
        /// The panel's children.
        /// </summary>
        internal override IEnumerable<UIElement> LogicalChildren
        {
            get { return Children; }
        }
    }

    /// <summary>
    /// A panel of rows and columns.
    /// </summary>
    public class Grid : Panel
    {
        /// <summary>
        /// The row an element sits in.
        /// </summary>
        public static readonly DependencyProperty RowProperty =
            DependencyProperty.Register("Row", typeof(int), typeof(Grid), new PropertyMetadata(null));

        /// <summary>
        /// The column an element sits in.
        /// </summary>
        public static readonly DependencyProperty ColumnProperty =
            DependencyProperty.Register("Column", typeof(int), typeof(Grid), new PropertyMetadata(null));
    }

    /// <summary>
    /// A panel placing children by coordinates.
    /// </summary>
    public class Canvas : Panel
    {
        /// <summary>
        /// The drawing order of an element among its siblings.
        /// </summary>
        public static readonly DependencyProperty ZIndexProperty =
            DependencyProperty.Register("ZIndex", typeof(int), typeof(Canvas), new PropertyMetadata(null));
    }

    /// <summary>
    /// A frame around one child.
    /// </summary>
    public class Border : FrameworkElement
    {
        private UIElement child;

        /// <summary>
        /// The framed element.
        /// </summary>
        public UIElement Child
        {
            get { return child; }
            set
            {
                Release(child);
                child = value;
                Adopt(child);
            }
        }

        /// <summary>
        /// The child.
        /// </summary>
        internal override IEnumerable<UIElement> LogicalChildren
        {
            get { return new[] { child }.Where(element => element != null); }
        }

        /// <summary>
        /// The background.
        /// </summary>
        public Brush Background { get; set; }

        /// <summary>
        /// The frame's colour.
        /// </summary>
        public Brush BorderBrush { get; set; }

        /// <summary>
        /// The frame's thickness.
        /// </summary>
        public Thickness BorderThickness { get; set; }
    }

    /// <summary>
    /// A line of text.
    /// </summary>
    public class TextBlock : FrameworkElement
    {
        /// <summary>
        /// The text.
        /// </summary>
        public string Text { get; set; } = string.Empty;

        /// <summary>
        /// The text's colour.
        /// </summary>
        public Brush Foreground { get; set; }
    }

    /// <summary>
    /// A picture.
    /// </summary>
    public class Image : FrameworkElement
    {
        /// <summary>
        /// The picture shown.
        /// </summary>
        public ImageSource Source { get; set; }
    }
}

namespace System.Windows.Controls.Primitives
{
    /// <summary>
    /// Content shown above the application.
    /// </summary>
    public class Popup : FrameworkElement
    {
        private static readonly List<Popup> openPopups = new List<Popup>();
        private UIElement child;
        private bool isOpen;

        /// <summary>
        /// The popup's content.
        /// </summary>
        public UIElement Child
        {
            get { return child; }
            set
            {
                Release(child);
                child = value;
                Adopt(child);
            }
        }

        /// <summary>
        /// The child.
        /// </summary>
        internal override IEnumerable<UIElement> LogicalChildren
        {
            get { return new[] { child }.Where(element => element != null); }
        }

        /// <summary>
        /// Whether the popup is shown.
        /// </summary>
        public bool IsOpen
        {
            get { return isOpen; }
            set
            {
                if (isOpen == value)
                {
                    return;
                }
                isOpen = value;
                if (value)
                {
                    Join();
                }
                else
                {
                    Leave();
                }
                lock (openPopups)
                {
                    if (value)
                    {
                        openPopups.Add(this);
                    }
                    else
                    {
                        openPopups.Remove(this);
                    }
                }
            }
        }

        internal static List<Popup> OpenPopups
        {
            get
            {
                lock (openPopups)
                {
                    return openPopups.ToList();
                }
            }
        }
    }
}

namespace System.Windows.Shapes
{
    /// <summary>
    /// A filled rectangle.
    /// </summary>
    public class Rectangle : FrameworkElement
    {
        /// <summary>
        /// The fill.
        /// </summary>
        public Brush Fill { get; set; }
    }
}
