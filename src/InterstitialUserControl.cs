/*
 * Code-behind for a full-screen interstitial that shows one image, fits it to the visible screen
 * and raises events when the image or its close button is tapped. On Loaded it measures the screen
 * for the current orientation and subtracts the system tray when it is visible. It then sizes the
 * image to five sixths of the remaining area, centres it and starts the ShowUserControl2
 * storyboard. Each time the image reports a new size, the outer frame is rotated to match
 * landscape orientations and the close button grid is positioned using the image's actual size.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Controls;
using TelvoVan.Banners.Core;

namespace TelvoVan
{
    internal sealed partial class InterstitialUserControl
    {
        /// <summary>
        /// Both events are raised with a null sender and null arguments, so handlers must not rely
        /// on either.
        /// </summary>
        internal event EventHandler AdTapped;
        internal event EventHandler CloseTapped;

        /// <summary>
        /// The Uri must be absolute, or the Uri constructor throws. Layout is deferred to Loaded
        /// because sizing needs the host content size and the frame orientation.
        /// </summary>
        public InterstitialUserControl(String imageURL)
        {
            InitializeComponent();
            image.Source = new BitmapImage(new Uri(imageURL, UriKind.Absolute));
            Loaded += InterstitialUserControl_Loaded;
        }

        /// <summary>
        /// Same setup as the URL constructor, but it uses a bitmap the caller has already created.
        /// </summary>
        public InterstitialUserControl(BitmapImage bitmapImage)
        {
            InitializeComponent();
            image.Source = bitmapImage;
            Loaded += InterstitialUserControl_Loaded;
        }

        /// <summary>
        /// Example in portrait with 480x800 host content and a visible tray of height 32: the
        /// available area is 480x768 and the image is 400x640. That gives left and right margins of
        /// 40, a top margin of 32+64=96 and a bottom margin of 64.
        /// </summary>
        private void InterstitialUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var screenSize = GetScreenSize();
            Thickness imageMargin = new Thickness();
            Size imageSize = new Size();
            // Read once, so every branch below offsets by the same tray height.
            Double trueStatusBarHeight = SystemTrayHelper.TrueSystemTrayHeight;

            // set screen valid screen size and Offset
            if (SystemTray.IsVisible)
            {
                // Each landscape value trims the tray from the width and shifts the image right.
                // Each portrait value and None trims it from the height and shifts the image down.
                // The cast throws if RootVisual is not a PhoneApplicationFrame.
                switch (((PhoneApplicationFrame)Application.Current.RootVisual).Orientation)
                {
                    case PageOrientation.Landscape:
                        screenSize.Width -= trueStatusBarHeight;
                        imageMargin.Left = trueStatusBarHeight;
                        break;
                    case PageOrientation.LandscapeLeft:
                        screenSize.Width -= trueStatusBarHeight;
                        imageMargin.Left = trueStatusBarHeight;
                        break;
                    case PageOrientation.LandscapeRight:
                        screenSize.Width -= trueStatusBarHeight;
                        imageMargin.Left = trueStatusBarHeight;
                        break;
                    case PageOrientation.PortraitUp:
                        screenSize.Height -= trueStatusBarHeight;
                        imageMargin.Top = trueStatusBarHeight;
                        break;
                    case PageOrientation.Portrait:
                        screenSize.Height -= trueStatusBarHeight;
                        imageMargin.Top = trueStatusBarHeight;
                        break;
                    case PageOrientation.PortraitDown:
                        screenSize.Height -= trueStatusBarHeight;
                        imageMargin.Top = trueStatusBarHeight;
                        break;
                    case PageOrientation.None:
                        screenSize.Height -= trueStatusBarHeight;
                        imageMargin.Top = trueStatusBarHeight;
                        break;
                    default:
                        break;
                }
            }

            // set image size
            imageSize.Width = screenSize.Width * 0.8333333333333333;
            // Together with the width, this scales the image box to five sixths of the available
            // area, which leaves one twelfth on each side once it is centred.
            imageSize.Height = screenSize.Height * 0.8333333333333333;

            // set image position
            imageMargin.Left += (screenSize.Width - imageSize.Width) / 2;
            // Left and Top add to the tray offset set above, so centring happens within the area
            // beside or below the tray.
            imageMargin.Top += (screenSize.Height - imageSize.Height) / 2;
            imageMargin.Right += (screenSize.Width - imageSize.Width) / 2;
            imageMargin.Bottom += (screenSize.Height - imageSize.Height) / 2;

            // assign to an image
            this.image.Width = imageSize.Width;
            this.image.Height = imageSize.Height;
            this.image.Margin = imageMargin;
            // Rotation and close-button placement wait for this event because they read the
            // image's ActualWidth and ActualHeight, which are only valid after layout.
            this.image.SizeChanged += image_SizeChanged;

            // Started after the size and margins are assigned, so the animation runs on the final
            // layout.
            ShowUserControl2.Begin();
        }

        /// <summary>
        /// Reads the orientation afresh on every size change, so the transform and button follow
        /// the frame's current orientation.
        /// </summary>
        void image_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var orientation = ((PhoneApplicationFrame)Application.Current.RootVisual).Orientation;
            ApplyOrientationTransform(orientation, this.outerFrame);
            AddCloseButton(orientation, e.NewSize);
        }

        /// <summary>
        /// Makes the close grid visible and pulls it back with negative margins equal to the
        /// image's actual height and width. In LandscapeLeft and LandscapeRight the right margin
        /// also subtracts the tray height. Every other orientation, plain Landscape included,
        /// lowers the button by the tray height through the top margin instead.
        /// </summary>
        private void AddCloseButton(PageOrientation orientation, Size newSize)
        {
            this.CloseButtonGrid.Visibility = Visibility.Visible;
            switch (orientation)
            {
                case PageOrientation.LandscapeLeft:
                    this.CloseButtonGrid.Margin = new Thickness(0, -image.ActualHeight, -image.ActualWidth - SystemTrayHelper.TrueSystemTrayHeight, 0);
                    break;
                case PageOrientation.LandscapeRight:
                    this.CloseButtonGrid.Margin = new Thickness(0, -image.ActualHeight, -image.ActualWidth - SystemTrayHelper.TrueSystemTrayHeight, 0);
                    break;
                default:
                    this.CloseButtonGrid.Margin = new Thickness(0, -image.ActualHeight + SystemTrayHelper.TrueSystemTrayHeight, -image.ActualWidth, 0);
                    break;
            }
        }

        /// <summary>
        /// Returns the host content size, with width and height swapped for the three landscape
        /// values so that callers get the size as displayed. For example, 480x800 content in
        /// LandscapeLeft gives 800x480; portrait and unknown orientations keep it unchanged.
        /// </summary>
        private static Size GetScreenSize()
        {
            Size screenSize = new Size
            {
                Width = Application.Current.Host.Content.ActualWidth,
                Height = Application.Current.Host.Content.ActualHeight
            };

            var orientation = ((PhoneApplicationFrame)Application.Current.RootVisual).Orientation;
            Size displayedInterstitialSize = new Size();
            switch (orientation)
            {
                case PageOrientation.Landscape:
                    displayedInterstitialSize.Width = screenSize.Height;
                    displayedInterstitialSize.Height = screenSize.Width;
                    break;
                case PageOrientation.LandscapeLeft:
                    displayedInterstitialSize.Width = screenSize.Height;
                    displayedInterstitialSize.Height = screenSize.Width;
                    break;
                case PageOrientation.LandscapeRight:
                    displayedInterstitialSize.Width = screenSize.Height;
                    displayedInterstitialSize.Height = screenSize.Width;
                    break;
                case PageOrientation.PortraitUp:
                    displayedInterstitialSize.Width = screenSize.Width;
                    displayedInterstitialSize.Height = screenSize.Height;
                    break;
                case PageOrientation.Portrait:
                    displayedInterstitialSize.Width = screenSize.Width;
                    displayedInterstitialSize.Height = screenSize.Height;
                    break;
                case PageOrientation.PortraitDown:
                    displayedInterstitialSize.Width = screenSize.Width;
                    displayedInterstitialSize.Height = screenSize.Height;
                    break;
                default:
                    displayedInterstitialSize.Width = screenSize.Width;
                    displayedInterstitialSize.Height = screenSize.Height;
                    break;
            }
            return displayedInterstitialSize;
        }

        /// <summary>
        /// Forwards a tap on the close grid to CloseTapped; the null check skips raising the event
        /// when there are no subscribers.
        /// </summary>
        private void OnClosedGridTapped(object sender, GestureEventArgs gestureEventArgs)
        {
            if (this.CloseTapped != null)
            {
                this.CloseTapped(null, null);
            }
        }

        private void OnAdTapped(object sender, GestureEventArgs gestureEventArgs)
        {
            if (this.AdTapped != null)
            {
                this.AdTapped(null, null);
            }
        }

        private bool IsStatusBarVisible()
        {
            return SystemTray.IsVisible;
        }

        /// <summary>
        /// Apply a transform to the popup to deal with orientation
        /// </summary>
        private static void ApplyOrientationTransform(PageOrientation orientation, FrameworkElement popupContent)
        {
            // A new group replaces the previous RenderTransform on each call, so repeated size
            // changes never stack rotations. Plain Landscape and all portrait values get an empty
            // group, meaning no rotation.
            Size screenSize = GetScreenSize();
            TransformGroup popupTransform = new TransformGroup();
            switch (orientation)
            {
                case PageOrientation.Landscape:
                    break;
                case PageOrientation.LandscapeLeft:
                    popupTransform.Children.Add(new RotateTransform()
                    {
                        CenterX = 0,
                        CenterY = 0,
                        Angle = 90
                    });
                    // After a +90 degree turn about the origin, the content lies at negative X, so
                    // it is shifted right by the displayed height, which is the portrait width.
                    popupTransform.Children.Add(new TranslateTransform() { X = screenSize.Height, Y = 0 });
                    break;
                case PageOrientation.LandscapeRight:
                    popupTransform.Children.Add(new RotateTransform()
                    {
                        CenterX = 0,
                        CenterY = 0,
                        Angle = -90
                    });
                    // A -90 degree turn about the origin moves the content to negative Y, so it is
                    // shifted down by the displayed width plus the tray height.
                    popupTransform.Children.Add(new TranslateTransform() { X = 0, Y = screenSize.Width + SystemTrayHelper.TrueSystemTrayHeight });
                    break;
            }
            popupContent.RenderTransform = popupTransform;
        }
    }
}
