/*
 * Builds two views through Phone.Run and checks them: an AdControl on Phone.LayoutRoot, whose
 * private template-part fields are read by reflection and whose BackgroundOpacity and
 * RefreshInterval are probed for clamping, and an InterstitialUserControl in an open Popup, whose
 * image layout and tap events are checked once its close button shows.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using Xunit;

namespace TelvoVan.Tests
{
    /// <summary>
    /// The banner's template and the interstitial's view, as the phone builds them.
    /// </summary>
    public class ViewTests
    {
        [Fact]
        public void AdControlOnAPageGetsItsTemplatePartsAndKeepsItsPropertiesInRange()
        {
            var ad = Phone.Run(() =>
            {
                var control = new AdControl();
                Phone.LayoutRoot.Children.Add(control);
                return control;
            });
            try
            {
                foreach (var part in new[] { "mainAdPanel", "line1", "line2", "line3", "line4", "visibilityCheckMarker1", "visibilityCheckMarker2",
                    "visibilityCheckMarker3", "visibilityCheckMarker4", "visibilityCheckWarningText", "textAdFrame", "telvoVanLogo", "imageAd",
                    "mirrorAd", "hideStoryboard", "dynamicGrid", "showStoryboard" })
                {
                    // A field that does not exist makes GetField return null so GetValue throws,
                    // and a field left unassigned fails NotNull, so either way the part's absence
                    // fails the test.
                    Assert.NotNull(typeof(AdControl).GetField(part, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ad));
                }

                Phone.Run(() =>
                {
                    // BackgroundOpacity is held between 0.5 and 1.0: 1.5 reads back as 1.0, 0.2 as
                    // 0.5, and 0.7 stays unchanged.
                    ad.BackgroundOpacity = 1.5;
                    Assert.Equal(1.0, ad.BackgroundOpacity);
                    ad.BackgroundOpacity = 0.2;
                    Assert.Equal(0.5, ad.BackgroundOpacity);
                    ad.BackgroundOpacity = 0.7;
                    Assert.Equal(0.7, ad.BackgroundOpacity);
                    // RefreshInterval has a floor of 20: 5 reads back as 20 while 45 is kept.
                    ad.RefreshInterval = 5;
                    Assert.Equal(20, ad.RefreshInterval);
                    ad.RefreshInterval = 45;
                    Assert.Equal(45, ad.RefreshInterval);
                });
            }
            finally
            {
                // Removing the banner in finally takes it off the page even when an assertion
                // fails.
                Phone.Run(() => Phone.LayoutRoot.Children.Remove(ad));
            }
        }

        [Fact]
        public void InterstitialViewSizesItsImageShowsTheCloseButtonAndReportsTaps()
        {
            var popup = new Popup();
            var control = Phone.Run(() =>
            {
                var view = new InterstitialUserControl(new BitmapImage());
                popup.Child = view;
                popup.IsOpen = true;
                return view;
            });
            try
            {
                Phone.WaitFor(() => control.CloseButtonGrid.Visibility == Visibility.Visible, "the close button");
                Phone.Run(() =>
                {
                    // Sizes are compared to six decimal places: the image is 400 by 640, and with
                    // its margins it spans 40 + 400 + 40 = 480 wide and 96 + 640 + 64 = 800 tall.
                    Assert.Equal(400, control.image.Width, 6);
                    Assert.Equal(640, control.image.Height, 6);
                    var margin = control.image.Margin;
                    Assert.Equal(new[] { 40.0, 96, 40, 64 }, new[] { margin.Left, margin.Top, margin.Right, margin.Bottom }.Select(side => Math.Round(side, 6)));

                    var taps = new List<string>();
                    control.AdTapped += (sender, e) => taps.Add("ad");
                    control.CloseTapped += (sender, e) => taps.Add("close");
                    // Tapping the image and then the close button must raise AdTapped before
                    // CloseTapped, each once, so the list reads ad then close.
                    control.image.SimulateTap();
                    control.CloseButtonGrid.SimulateTap();
                    Assert.Equal(new[] { "ad", "close" }, taps);
                });
            }
            finally
            {
                Phone.Run(() => popup.IsOpen = false);
            }
        }
    }
}
