#pragma warning disable 108
#pragma warning disable 114
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
namespace TelvoVan
{
    internal sealed partial class InterstitialUserControl : UserControl
    {
        /// <summary>
        /// The ShowUserControl2 storyboard.
        /// </summary>
        internal Storyboard ShowUserControl2;
        /// <summary>
        /// The outerFrame element.
        /// </summary>
        internal Grid outerFrame;
        /// <summary>
        /// The grid element.
        /// </summary>
        internal Grid grid;
        /// <summary>
        /// The innerGrid element.
        /// </summary>
        internal Grid innerGrid;
        /// <summary>
        /// The image element.
        /// </summary>
        internal Image image;
        /// <summary>
        /// The CloseButtonGrid element.
        /// </summary>
        internal Grid CloseButtonGrid;
        /// <summary>
        /// Set on the first call so that later calls to InitializeComponent return at once instead
        /// of loading the XAML again and reassigning the named fields.
        /// </summary>
        private bool _contentLoaded;
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            global::System.Windows.Application.LoadComponent(this, new global::System.Uri("/TelvoVan.WindowsPhone;component/InterstitialUserControl.xaml", global::System.UriKind.Relative));
            ShowUserControl2 = (Storyboard)FindName("ShowUserControl2");
            outerFrame = (Grid)FindName("outerFrame");
            grid = (Grid)FindName("grid");
            innerGrid = (Grid)FindName("innerGrid");
            image = (Image)FindName("image");
            CloseButtonGrid = (Grid)FindName("CloseButtonGrid");
        }
    }
}
