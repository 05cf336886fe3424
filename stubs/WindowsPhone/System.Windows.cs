// Stand-in for the Windows Phone 8 SDK (System.Windows): dependency properties, the element tree,
// the application, the deployment's dispatcher and the message box. No layout engine or renderer.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace System.Windows
{
    /// <summary>
    /// Called after a dependency property's value changes.
    /// </summary>
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    /// <summary>
    /// Handler of Loaded and Unloaded.
    /// </summary>
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    /// <summary>
    /// Handler of SizeChanged.
    /// </summary>
    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    /// <summary>
    /// Whether an element is shown.
    /// </summary>
    public enum Visibility
    {
        Visible,
        Collapsed
    }

    /// <summary>
    /// Horizontal placement of an element in its parent.
    /// </summary>
    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Stretch
    }

    /// <summary>
    /// Vertical placement of an element in its parent.
    /// </summary>
    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom,
        Stretch
    }

    /// <summary>
    /// Data of a routed event.
    /// </summary>
    public class RoutedEventArgs : EventArgs
    {
        /// <summary>
        /// The element that the event was raised on, before it was routed to its parents.
        /// </summary>
        public object OriginalSource { get; internal set; }
    }

    /// <summary>
    /// Data of SizeChanged.
    /// </summary>
    public class SizeChangedEventArgs : RoutedEventArgs
    {
        internal SizeChangedEventArgs(Size newSize)
        {
            NewSize = newSize;
        }

        /// <summary>
        /// The element's size after the change.
        /// </summary>
        public Size NewSize { get; private set; }
    }

    /// <summary>
    /// Data of a dependency property change.
    /// </summary>
    public class DependencyPropertyChangedEventArgs : EventArgs
    {
        internal DependencyPropertyChangedEventArgs(object newValue)
        {
            NewValue = newValue;
        }

        /// <summary>
        /// The value after the change.
        /// </summary>
        public object NewValue { get; private set; }
    }

    /// <summary>
    /// Default value and change callback of a dependency property.
    /// </summary>
    public class PropertyMetadata
    {
        /// <summary>
        /// Metadata with the type's default value and a change callback.
        /// </summary>
        public PropertyMetadata(PropertyChangedCallback propertyChangedCallback)
        {
            Callback = propertyChangedCallback;
        }

        /// <summary>
        /// Metadata with a default value and a change callback.
        /// </summary>
        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            Callback = propertyChangedCallback;
        }

        internal object DefaultValue { get; private set; }

        internal PropertyChangedCallback Callback { get; private set; }
    }

    /// <summary>
    /// A property whose value a DependencyObject keeps.
    /// </summary>
    public class DependencyProperty
    {
        private static readonly List<DependencyProperty> registered = new List<DependencyProperty>();

        private DependencyProperty()
        {
        }

        internal string Name { get; private set; }

        internal Type OwnerType { get; private set; }

        internal PropertyMetadata Metadata { get; private set; }

        internal object DefaultValue { get; private set; }

        /// <summary>
        /// Registers a property of ownerType; a value type without a given default defaults to its
        /// zero value.
        /// </summary>
        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            var property = new DependencyProperty { Name = name, OwnerType = ownerType, Metadata = typeMetadata };
            property.DefaultValue = typeMetadata != null && typeMetadata.DefaultValue != null
                ? typeMetadata.DefaultValue
                : propertyType.IsValueType ? Activator.CreateInstance(propertyType) : null;
            lock (registered)
            {
                registered.Add(property);
            }
            return property;
        }

        internal static DependencyProperty Find(Type type, string name)
        {
            lock (registered)
            {
                return registered.First(p => p.Name == name && p.OwnerType.IsAssignableFrom(type));
            }
        }
    }

    /// <summary>
    /// An object that keeps dependency property values.
    /// </summary>
    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        internal event Action<DependencyProperty> ValueChanged;

        /// <summary>
        /// The property's value, or its default.
        /// </summary>
        public object GetValue(DependencyProperty dp)
        {
            object value;
            return values.TryGetValue(dp, out value) ? value : dp.DefaultValue;
        }

        /// <summary>
        /// Sets the property's value; a change runs the property's callback and updates bindings.
        /// </summary>
        public void SetValue(DependencyProperty dp, object value)
        {
            var oldValue = GetValue(dp);
            values[dp] = value;
            if (Equals(oldValue, value))
            {
                return;
            }
            if (dp.Metadata != null && dp.Metadata.Callback != null)
            {
                dp.Metadata.Callback(this, new DependencyPropertyChangedEventArgs(value));
            }
            if (ValueChanged != null)
            {
                ValueChanged(dp);
            }
        }
    }

    /// <summary>
    /// A point.
    /// </summary>
    public struct Point
    {
        /// <summary>
        /// Horizontal position.
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Vertical position.
        /// </summary>
        public double Y { get; set; }
    }

    /// <summary>
    /// A width and a height.
    /// </summary>
    public struct Size
    {
        /// <summary>
        /// A size of width by height.
        /// </summary>
        public Size(double width, double height) : this()
        {
            Width = width;
            Height = height;
        }

        /// <summary>
        /// The width.
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// The height.
        /// </summary>
        public double Height { get; set; }
    }

    /// <summary>
    /// A rectangle.
    /// </summary>
    public struct Rect
    {
        /// <summary>
        /// A rectangle at x, y of width by height.
        /// </summary>
        public Rect(double x, double y, double width, double height) : this()
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Left edge.
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Top edge.
        /// </summary>
        public double Y { get; set; }

        /// <summary>
        /// The width.
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// The height.
        /// </summary>
        public double Height { get; set; }
    }

    /// <summary>
    /// The thickness of a frame around a rectangle.
    /// </summary>
    public struct Thickness
    {
        /// <summary>
        /// The same thickness on all four sides.
        /// </summary>
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength)
        {
        }

        /// <summary>
        /// A thickness for each side.
        /// </summary>
        public Thickness(double left, double top, double right, double bottom) : this()
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        /// <summary>
        /// Left side.
        /// </summary>
        public double Left { get; set; }

        /// <summary>
        /// Top side.
        /// </summary>
        public double Top { get; set; }

        /// <summary>
        /// Right side.
        /// </summary>
        public double Right { get; set; }

        /// <summary>
        /// Bottom side.
        /// </summary>
        public double Bottom { get; set; }
    }

    /// <summary>
    /// An element of the tree: visibility, opacity, transforms, input events and its parent.
    /// </summary>
    public class UIElement : DependencyObject
    {
        /// <summary>
        /// Identifies Visibility.
        /// </summary>
        public static readonly DependencyProperty VisibilityProperty =
            DependencyProperty.Register("Visibility", typeof(Visibility), typeof(UIElement), new PropertyMetadata(null));

        /// <summary>
        /// The parent in the element tree.
        /// </summary>
        internal DependencyObject ParentElement;

        /// <summary>
        /// Raised on a tap.
        /// </summary>
        public event EventHandler<GestureEventArgs> Tap;

        /// <summary>
        /// Raised when a finger presses the element.
        /// </summary>
        public event MouseButtonEventHandler MouseLeftButtonDown;

        /// <summary>
        /// Raised when a finger lifts from the element.
        /// </summary>
        public event MouseButtonEventHandler MouseLeftButtonUp;

        /// <summary>
        /// Raised when a finger leaves the element.
        /// </summary>
        public event MouseEventHandler MouseLeave;

        /// <summary>
        /// Whether the element is shown.
        /// </summary>
        public Visibility Visibility
        {
            get { return (Visibility)GetValue(VisibilityProperty); }
            set { SetValue(VisibilityProperty, value); }
        }

        /// <summary>
        /// The element's own opacity.
        /// </summary>
        public double Opacity { get; set; } = 1.0;

        /// <summary>
        /// Whether the element takes input.
        /// </summary>
        public bool IsHitTestVisible { get; set; } = true;

        /// <summary>
        /// Transform applied when rendering.
        /// </summary>
        public Transform RenderTransform { get; set; }

        /// <summary>
        /// Origin of the render transform.
        /// </summary>
        public Point RenderTransformOrigin { get; set; }

        /// <summary>
        /// The transform from this element to another; the identity here, as nothing is laid out.
        /// </summary>
        public GeneralTransform TransformToVisual(UIElement visual)
        {
            return new GeneralTransform();
        }

        /// <summary>
        /// Host: a tap on this element, routed up through its parents as the phone routes Tap.
        /// </summary>
        public void SimulateTap()
        {
            var args = new GestureEventArgs { OriginalSource = this };
            for (var element = this; element != null; element = element.ParentElement as UIElement)
            {
                if (element.Tap != null)
                {
                    element.Tap(element, args);
                }
            }
        }

        /// <summary>
        /// Host: a finger pressed and lifted on this element, each routed up through its parents
        /// until a handler marks it handled.
        /// </summary>
        public void SimulatePress()
        {
            var down = new MouseButtonEventArgs();
            for (var element = this; element != null && !down.Handled; element = element.ParentElement as UIElement)
            {
                if (element.MouseLeftButtonDown != null)
                {
                    element.MouseLeftButtonDown(element, down);
                }
            }
            var up = new MouseButtonEventArgs();
            for (var element = this; element != null && !up.Handled; element = element.ParentElement as UIElement)
            {
                if (element.MouseLeftButtonUp != null)
                {
                    element.MouseLeftButtonUp(element, up);
                }
            }
        }

        /// <summary>
        /// Whether the element is in the live tree, under the root visual or an open popup.
        /// </summary>
        internal bool IsLive { get; private set; }

        /// <summary>
        /// The element's children in the tree.
        /// </summary>
        internal virtual IEnumerable<UIElement> LogicalChildren
        {
            get { return Enumerable.Empty<UIElement>(); }
        }

        /// <summary>
        /// Makes child this element's child; it joins the live tree if this element is in it.
        /// </summary>
        internal void Adopt(UIElement child)
        {
            if (child != null)
            {
                child.ParentElement = this;
                if (IsLive)
                {
                    child.Join();
                }
            }
        }

        /// <summary>
        /// Takes child out of this element and out of the live tree.
        /// </summary>
        internal void Release(UIElement child)
        {
            if (child != null)
            {
                child.ParentElement = null;
                child.Leave();
            }
        }

        /// <summary>
        /// Brings the element and its children into the live tree; each is marked live before any
        /// Loaded is raised, children first.
        /// </summary>
        internal void Join()
        {
            if (IsLive)
            {
                return;
            }
            OnJoining();
            IsLive = true;
            foreach (var child in LogicalChildren.ToList())
            {
                child.Join();
            }
            OnLiveChanged();
        }

        /// <summary>
        /// Takes the element and its children out of the live tree.
        /// </summary>
        internal void Leave()
        {
            if (!IsLive)
            {
                return;
            }
            IsLive = false;
            foreach (var child in LogicalChildren.ToList())
            {
                child.Leave();
            }
            OnLiveChanged();
        }

        /// <summary>
        /// Called before the element joins the live tree.
        /// </summary>
        internal virtual void OnJoining()
        {
        }

        /// <summary>
        /// Called after the element joined or left the live tree.
        /// </summary>
        internal virtual void OnLiveChanged()
        {
        }
    }

    /// <summary>
    /// An element with size, margin, alignment, name, resources and lifetime events.
    /// </summary>
    public class FrameworkElement : UIElement
    {
        private double width = double.NaN;
        private double height = double.NaN;

        /// <summary>
        /// Names of the view or template this element is the root of.
        /// </summary>
        internal Dictionary<string, object> NameScope;

        /// <summary>
        /// Raised when the element joins the live tree.
        /// </summary>
        public event RoutedEventHandler Loaded;

        /// <summary>
        /// Raised when the element leaves the live tree.
        /// </summary>
        public event RoutedEventHandler Unloaded;

        /// <summary>
        /// Raised after the element's size changes.
        /// </summary>
        public event SizeChangedEventHandler SizeChanged;

        /// <summary>
        /// The set width; NaN when not set.
        /// </summary>
        public double Width
        {
            get { return width; }
            set
            {
                var changed = !width.Equals(value);
                width = value;
                OnSizeSet(changed);
            }
        }

        /// <summary>
        /// The set height; NaN when not set.
        /// </summary>
        public double Height
        {
            get { return height; }
            set
            {
                var changed = !height.Equals(value);
                height = value;
                OnSizeSet(changed);
            }
        }

        /// <summary>
        /// The width as laid out: the set width, or 0.
        /// </summary>
        public double ActualWidth
        {
            get { return double.IsNaN(width) ? 0 : width; }
        }

        /// <summary>
        /// The height as laid out: the set height, or 0.
        /// </summary>
        public double ActualHeight
        {
            get { return double.IsNaN(height) ? 0 : height; }
        }

        /// <summary>
        /// Space around the element.
        /// </summary>
        public Thickness Margin { get; set; }

        /// <summary>
        /// Horizontal placement.
        /// </summary>
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;

        /// <summary>
        /// Vertical placement.
        /// </summary>
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;

        /// <summary>
        /// The element's name.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// The parent element.
        /// </summary>
        public DependencyObject Parent
        {
            get { return ParentElement; }
        }

        /// <summary>
        /// The element's resources.
        /// </summary>
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();

        /// <summary>
        /// Keeps dp equal to the binding source's property of the binding's path.
        /// </summary>
        public void SetBinding(DependencyProperty dp, Binding binding)
        {
            var source = (DependencyObject)binding.Source;
            var sourceProperty = DependencyProperty.Find(source.GetType(), binding.Path);
            SetValue(dp, source.GetValue(sourceProperty));
            source.ValueChanged += changed =>
            {
                if (changed == sourceProperty)
                {
                    SetValue(dp, source.GetValue(sourceProperty));
                }
            };
        }

        /// <summary>
        /// Raises Loaded or Unloaded.
        /// </summary>
        internal override void OnLiveChanged()
        {
            var handler = IsLive ? Loaded : Unloaded;
            if (handler != null)
            {
                handler(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Raises SizeChanged through the dispatcher after a live element's size changed.
        /// </summary>
        private void OnSizeSet(bool changed)
        {
            if (changed && IsLive)
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    if (SizeChanged != null)
                    {
                        SizeChanged(this, new SizeChangedEventArgs(new Size(ActualWidth, ActualHeight)));
                    }
                });
            }
        }

        /// <summary>
        /// The object of that name in the view this element belongs to, or null.
        /// </summary>
        public object FindName(string name)
        {
            object found;
            for (var element = this; element != null; element = element.Parent as FrameworkElement)
            {
                if (element.NameScope != null && element.NameScope.TryGetValue(name, out found))
                {
                    return found;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Resources of an element by key.
    /// </summary>
    public class ResourceDictionary : Dictionary<object, object>
    {
    }

    /// <summary>
    /// The running application.
    /// </summary>
    public class Application
    {
        private UIElement rootVisual;

        /// <summary>
        /// Creates the application, which becomes Current.
        /// </summary>
        public Application()
        {
            Current = this;
        }

        /// <summary>
        /// The running application.
        /// </summary>
        public static Application Current { get; private set; }

        /// <summary>
        /// The root of the element tree.
        /// </summary>
        public UIElement RootVisual
        {
            get { return rootVisual; }
            set
            {
                if (rootVisual != null)
                {
                    rootVisual.Leave();
                }
                rootVisual = value;
                if (rootVisual != null)
                {
                    rootVisual.Join();
                }
            }
        }

        /// <summary>
        /// The host the application runs in.
        /// </summary>
        public SilverlightHost Host { get; } = new SilverlightHost();

        /// <summary>
        /// Builds the view at resourceLocator into component.
        /// </summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.LoadComponent(component, resourceLocator);
        }
    }

    /// <summary>
    /// The application package.
    /// </summary>
    public class Deployment
    {
        private Deployment()
        {
        }

        /// <summary>
        /// The running deployment.
        /// </summary>
        public static Deployment Current { get; } = new Deployment();

        /// <summary>
        /// The UI thread's dispatcher.
        /// </summary>
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    /// <summary>
    /// The message box; here it prints its text and keeps it.
    /// </summary>
    public static class MessageBox
    {
        /// <summary>
        /// Host: the last text shown.
        /// </summary>
        public static string LastMessage { get; set; }

        /// <summary>
        /// Shows messageBoxText.
        /// </summary>
        public static void Show(string messageBoxText)
        {
            LastMessage = messageBoxText;
            Console.WriteLine("MessageBox: " + messageBoxText);
        }
    }
}

namespace System.Windows.Interop
{
    /// <summary>
    /// The host of the application.
    /// </summary>
    public class SilverlightHost
    {
        /// <summary>
        /// The host's content area.
        /// </summary>
        public Content Content { get; } = new Content();
    }

    /// <summary>
    /// The host's content area: 480x800 at scale factor 100 unless the host sets another factor.
    /// </summary>
    public class Content
    {
        /// <summary>
        /// Width in portrait.
        /// </summary>
        public double ActualWidth { get; } = 480;

        /// <summary>
        /// Height in portrait.
        /// </summary>
        public double ActualHeight { get; } = 800;

        /// <summary>
        /// Scale factor in percent.
        /// </summary>
        public int ScaleFactor { get; set; } = 100;
    }
}
