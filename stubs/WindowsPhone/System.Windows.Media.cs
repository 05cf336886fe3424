// Stand-in for the Windows Phone 8 SDK (System.Windows.Media, .Media.Animation, .Media.Imaging):
// colours, brushes, transforms, storyboards and bitmaps as plain values; nothing is drawn.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows.Controls.Primitives;

namespace System.Windows.Media
{
    /// <summary>
    /// Walks and hit-tests the element tree.
    /// </summary>
    public static class VisualTreeHelper
    {
        /// <summary>
        /// The element's parent, or null.
        /// </summary>
        public static DependencyObject GetParent(DependencyObject reference)
        {
            var element = reference as UIElement;
            return element == null ? null : element.ParentElement;
        }

        /// <summary>
        /// The elements under intersectingRect, topmost first; none here, as nothing is rendered.
        /// </summary>
        public static IEnumerable<UIElement> FindElementsInHostCoordinates(Rect intersectingRect, UIElement subtree)
        {
            return new List<UIElement>();
        }

        /// <summary>
        /// The popups that are open.
        /// </summary>
        public static IEnumerable<Popup> GetOpenPopups()
        {
            return Popup.OpenPopups;
        }
    }

    /// <summary>
    /// A colour with alpha.
    /// </summary>
    public struct Color
    {
        /// <summary>
        /// Alpha.
        /// </summary>
        public byte A { get; set; }

        /// <summary>
        /// Red.
        /// </summary>
        public byte R { get; set; }

        /// <summary>
        /// Green.
        /// </summary>
        public byte G { get; set; }

        /// <summary>
        /// Blue.
        /// </summary>
        public byte B { get; set; }

        /// <summary>
        /// The colour of these channels.
        /// </summary>
        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }

    /// <summary>
    /// Named colours.
    /// </summary>
    public static class Colors
    {
        /// <summary>
        /// No colour.
        /// </summary>
        public static Color Transparent
        {
            get { return Color.FromArgb(0, 255, 255, 255); }
        }

        /// <summary>
        /// Black.
        /// </summary>
        public static Color Black
        {
            get { return Color.FromArgb(255, 0, 0, 0); }
        }

        /// <summary>
        /// White.
        /// </summary>
        public static Color White
        {
            get { return Color.FromArgb(255, 255, 255, 255); }
        }
    }

    /// <summary>
    /// Paint for an area.
    /// </summary>
    public class Brush : DependencyObject
    {
        /// <summary>
        /// The paint's opacity.
        /// </summary>
        public double Opacity { get; set; } = 1.0;
    }

    /// <summary>
    /// Paint of one colour.
    /// </summary>
    public class SolidColorBrush : Brush
    {
        /// <summary>
        /// Paint of color.
        /// </summary>
        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        /// <summary>
        /// The colour.
        /// </summary>
        public Color Color { get; set; }
    }

    /// <summary>
    /// Paint of a picture.
    /// </summary>
    public class ImageBrush : Brush
    {
        /// <summary>
        /// The picture.
        /// </summary>
        public ImageSource ImageSource { get; set; }
    }

    /// <summary>
    /// A picture.
    /// </summary>
    public class ImageSource : DependencyObject
    {
    }

    /// <summary>
    /// A mapping of coordinates; the identity here, as nothing is laid out.
    /// </summary>
    public class GeneralTransform : DependencyObject
    {
        /// <summary>
        /// The bounds of rect after the mapping.
        /// </summary>
        public Rect TransformBounds(Rect rect)
        {
            return rect;
        }
    }

    /// <summary>
    /// A render transform.
    /// </summary>
    public class Transform : GeneralTransform
    {
    }

    /// <summary>
    /// The transforms of a group.
    /// </summary>
    public class TransformCollection : Collection<Transform>
    {
    }

    /// <summary>
    /// Transforms applied in order.
    /// </summary>
    public class TransformGroup : Transform
    {
        /// <summary>
        /// The transforms, first applied first.
        /// </summary>
        public TransformCollection Children { get; } = new TransformCollection();
    }

    /// <summary>
    /// A turn about a centre.
    /// </summary>
    public class RotateTransform : Transform
    {
        /// <summary>
        /// The turn in degrees, clockwise.
        /// </summary>
        public double Angle { get; set; }

        /// <summary>
        /// Horizontal centre of the turn.
        /// </summary>
        public double CenterX { get; set; }

        /// <summary>
        /// Vertical centre of the turn.
        /// </summary>
        public double CenterY { get; set; }
    }

    /// <summary>
    /// A shift.
    /// </summary>
    public class TranslateTransform : Transform
    {
        /// <summary>
        /// Horizontal shift.
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Vertical shift.
        /// </summary>
        public double Y { get; set; }
    }
}

namespace System.Windows.Media.Animation
{
    /// <summary>
    /// Something that runs over time.
    /// </summary>
    public class Timeline : DependencyObject
    {
        /// <summary>
        /// Raised when the run ends.
        /// </summary>
        public event EventHandler Completed;

        internal void OnCompleted()
        {
            if (Completed != null)
            {
                Completed(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// An animation; here it has nothing to animate and completes through the dispatcher.
    /// </summary>
    public class Storyboard : Timeline
    {
        /// <summary>
        /// Starts the storyboard.
        /// </summary>
        public void Begin()
        {
            Deployment.Current.Dispatcher.BeginInvoke(OnCompleted);
        }

        /// <summary>
        /// Stops the storyboard.
        /// </summary>
        public void Stop()
        {
        }

        /// <summary>
        /// Sets the element the storyboard animates; nothing is animated here.
        /// </summary>
        public static void SetTarget(Timeline element, DependencyObject value)
        {
        }
    }
}

namespace System.Windows.Media.Imaging
{
    /// <summary>
    /// A picture made of pixels.
    /// </summary>
    public class BitmapSource : ImageSource
    {
        /// <summary>
        /// Reads the picture from streamSource.
        /// </summary>
        public void SetSource(Stream streamSource)
        {
            streamSource.CopyTo(Stream.Null);
        }
    }

    /// <summary>
    /// A picture from a file or an address.
    /// </summary>
    public class BitmapImage : BitmapSource
    {
        /// <summary>
        /// A picture to be set with SetSource.
        /// </summary>
        public BitmapImage()
        {
        }

        /// <summary>
        /// The picture at uriSource.
        /// </summary>
        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        /// <summary>
        /// The picture's address.
        /// </summary>
        public Uri UriSource { get; set; }
    }

    /// <summary>
    /// A picture that elements are drawn into; nothing is drawn here.
    /// </summary>
    public class WriteableBitmap : BitmapSource
    {
        /// <summary>
        /// An empty picture of pixelWidth by pixelHeight.
        /// </summary>
        public WriteableBitmap(int pixelWidth, int pixelHeight)
        {
        }

        /// <summary>
        /// Draws element into the picture.
        /// </summary>
        public void Render(UIElement element, Transform transform)
        {
        }

        /// <summary>
        /// Makes what was drawn show.
        /// </summary>
        public void Invalidate()
        {
        }
    }
}
