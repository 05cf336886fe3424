using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Tasks;
using TelvoVan.Models;
using Xunit;
using Launcher = Windows.System.Launcher;

namespace TelvoVan.Tests
{
    /// <summary>
    /// The banner on a page against the stand-in server.
    /// </summary>
    public class BannerTests
    {
        [Fact]
        public void TextAdShowsItsLinesAndLogsItsImpressionAndAnImageAdShowsInImageAd()
        {
            Phone.RemoveSettings();
            // The request count is read before the banner exists, so the waits below match only
            // requests this banner caused.
            var mark = Phone.RequestCount;
            var loaded = new List<TextAdInfo>();
            var banner = Phone.AddBanner("text-banner", loaded);
            try
            {
                // With the settings just removed, the installation is not yet marked reported, so
                // the banner's first load reports it with the app key and its unit id as
                // hostAppId.
                Phone.WaitForRequest(mark, "GET /Serve2/LogInstallation", "appKey=test-app-key hostAppId=text-banner");
                Phone.WaitFor(() => loaded.Count == 1, "the text ad");
                Phone.Run(() =>
                {
                    // A text ad fills the four text lines and shows the logo, while the image part
                    // stays collapsed.
                    Assert.Equal(11, loaded[0].TextAdId);
                    Assert.Equal(new[] { "Example Books", "New every day", "Read on any phone", "books.example" },
                        new[] { "line1", "line2", "line3", "line4" }.Select(line => Phone.Part<TextBlock>(banner, line).Text));
                    Assert.Equal(Visibility.Visible, Phone.Part<UIElement>(banner, "telvoVanLogo").Visibility);
                    Assert.Equal(Visibility.Collapsed, Phone.Part<Image>(banner, "imageAd").Visibility);
                });
                // The impression log may come after the ad is drawn, so it is awaited rather than
                // asserted at once.
                Phone.WaitForRequest(mark, "GET /Serve2/LogAdImpression", "textAdId=11");
            }
            finally
            {
                Phone.Run(() => Phone.LayoutRoot.Children.Remove(banner));
            }

            // The same list is reused, so the image ad is the second entry and the wait is for a
            // count of 2.
            var imageBanner = Phone.AddBanner("image-banner", loaded);
            try
            {
                Phone.WaitFor(() => loaded.Count == 2, "the image ad");
                Phone.Run(() =>
                {
                    Assert.Equal(12, loaded[1].TextAdId);
                    // An image ad is the reverse of a text ad: the image shows with a source, and
                    // the text frame and the logo collapse.
                    Assert.Equal(Visibility.Visible, Phone.Part<Image>(imageBanner, "imageAd").Visibility);
                    Assert.NotNull(Phone.Part<Image>(imageBanner, "imageAd").Source);
                    Assert.Equal(Visibility.Collapsed, Phone.Part<Border>(imageBanner, "textAdFrame").Visibility);
                    Assert.Equal(Visibility.Collapsed, Phone.Part<UIElement>(imageBanner, "telvoVanLogo").Visibility);
                });
            }
            finally
            {
                Phone.Run(() => Phone.LayoutRoot.Children.Remove(imageBanner));
            }
        }

        [Fact]
        public void HidingStopsLoadingAndShowingLoadsAtOnceFromTheSharedCache()
        {
            var loaded = new List<TextAdInfo>();
            var banner = Phone.AddBanner("text-banner", loaded);
            try
            {
                Phone.WaitFor(() => loaded.Count == 1, "the first ad");
                Phone.Run(() =>
                {
                    // The banner's refresh timer runs every 60 seconds while the banner is shown.
                    var loadingTimer = Phone.Part<System.Windows.Threading.DispatcherTimer>(banner, "loadingTimer");
                    Assert.True(loadingTimer.IsEnabled);
                    Assert.Equal(TimeSpan.FromSeconds(60), loadingTimer.Interval);

                    // Collapsing the banner stops the timer right away, with no ad load needed.
                    banner.Visibility = Visibility.Collapsed;
                    Assert.False(loadingTimer.IsEnabled);

                    // An ad put in the shared AdCacher by any banner is taken at once when this
                    // banner is shown again, with no network round trip: the loaded list and line1
                    // change inside the same dispatcher call.
                    AdCacher.Cache(new TextAdInfo { TextAdId = 99, AdType = "Text", Line1 = "Cached by another banner" });
                    banner.Visibility = Visibility.Visible;
                    Assert.True(loadingTimer.IsEnabled);
                    Assert.Equal(99, loaded.Last().TextAdId);
                    Assert.Equal("Cached by another banner", Phone.Part<TextBlock>(banner, "line1").Text);

                    // Loaded again while another cached ad is fresh, the banner waits only for the
                    // rest of its life, and the next network ad brings back the full interval.
                    Phone.LayoutRoot.Children.Remove(banner);
                    AdCacher.Cache(new TextAdInfo { TextAdId = 98, AdType = "Text", Line1 = "Cached again" });
                    Phone.LayoutRoot.Children.Add(banner);
                    Assert.Equal(98, loaded.Last().TextAdId);
                    Assert.True(Phone.Part<System.Windows.Threading.DispatcherTimer>(banner, "loadingTimer").Interval < TimeSpan.FromSeconds(60));
                });
                // With the cache empty, the hide and show that follow have no cached ad to take,
                // so the banner asks the server and ad 11 arrives with the full 60 second
                // interval.
                Phone.EmptyBannerCache();
                Phone.Run(() =>
                {
                    banner.Visibility = Visibility.Collapsed;
                    banner.Visibility = Visibility.Visible;
                });
                Phone.WaitFor(() => loaded.Last().TextAdId == 11, "the network ad");
                Phone.Run(() => Assert.Equal(TimeSpan.FromSeconds(60), Phone.Part<System.Windows.Threading.DispatcherTimer>(banner, "loadingTimer").Interval));
            }
            finally
            {
                Phone.Run(() => Phone.LayoutRoot.Children.Remove(banner));
            }
        }

        [Fact]
        public void ClicksOpenTheirTargetsLogTheSavedClicksAndTapsWithinASecondAreIgnored()
        {
            Phone.RemoveSettings();
            var loaded = new List<TextAdInfo>();
            var clicks = new List<int>();
            // The third argument attaches an AdClick handler before the banner loads, so every ad
            // click lands in clicks.
            var banner = Phone.AddBanner("text-banner", loaded, control => control.AdClick += (sender, e) => clicks.Add(e.Ad.TextAdId));
            Phone.WaitFor(() => loaded.Count == 1, "the web ad");
            // Taps within a second are ignored, so each tap waits a little over a second after the
            // load or after the last tap.
            Thread.Sleep(1100);
            // Clearing the last launched address makes the asserts below see only this tap.
            Launcher.LastUri = null;
            Phone.Run(() => banner.SimulateTap());
            Assert.Equal(new[] { 11 }, clicks);
            // A web ad opens the exchange's click-log address, with the ad id in its query, rather
            // than the advertiser's page.
            Assert.StartsWith("http://s.adexchange.example/Serve2/LogAdClick?", Launcher.LastUri.ToString());
            Assert.Contains("textAdId=11", Launcher.LastUri.Query);

            Launcher.LastUri = null;
            // A press alone launches nothing; only the Tap that follows acts.
            Phone.Run(() => Phone.Part<UIElement>(banner, "telvoVanLogo").SimulatePress());
            Assert.Null(Launcher.LastUri);
            Thread.Sleep(1100);
            Phone.Run(() =>
            {
                // A finger on the logo or a click target raises its press and release, then the Tap
                // that bubbles up to the control: the logo clicks no ad, a target clicks it once.
                Phone.Part<UIElement>(banner, "telvoVanLogo").SimulatePress();
                Phone.Part<UIElement>(banner, "telvoVanLogo").SimulateTap();
            });
            // The logo tap opens the exchange's own site and records no ad click, so clicks still
            // holds a single 11 until the marker tap.
            Assert.StartsWith("http://www.adexchange.example/", Launcher.LastUri.ToString());
            Thread.Sleep(1100);
            Phone.Run(() =>
            {
                Phone.Part<UIElement>(banner, "visibilityCheckMarker1").SimulatePress();
                Phone.Part<UIElement>(banner, "visibilityCheckMarker1").SimulateTap();
            });
            // Of the two finger gestures, only the one on the click target added a click, so the
            // logo added none.
            Assert.Equal(new[] { 11, 11 }, clicks);
            Phone.Run(() => Phone.LayoutRoot.Children.Remove(banner));

            banner = Phone.AddBanner("store-banner", loaded);
            Phone.WaitFor(() => loaded.Count == 2, "the store ad");
            Thread.Sleep(1100);
            Phone.Run(() => banner.SimulateTap());
            Assert.Equal("ms-windows-store:PDP?PFN=ExampleMaps_1.0", Launcher.LastUri.ToString());
            // A store ad's click is not logged at once: its id is saved in the settings as
            // ClickedAdId.
            Assert.Contains("<ClickedAdId>13</ClickedAdId>", Phone.SavedSettings());
            var mark = Phone.RequestCount;
            // Removing and re-adding the banner loads it again, and that load sends the saved
            // click to the server and then clears the saved id.
            Phone.Run(() =>
            {
                Phone.LayoutRoot.Children.Remove(banner);
                Phone.LayoutRoot.Children.Add(banner);
            });
            Phone.WaitForRequest(mark, "GET /Serve2/LogAdClick", "textAdId=13");
            Phone.WaitFor(() => !Phone.SavedSettings().Contains("<ClickedAdId>"), "the logged click to be cleared");
            Phone.Run(() => Phone.LayoutRoot.Children.Remove(banner));

            banner = Phone.AddBanner("phone-banner", loaded);
            Phone.WaitFor(() => loaded.Count == 3, "the phone ad");
            Thread.Sleep(1100);
            mark = Phone.RequestCount;
            Phone.Run(() => banner.SimulateTap());
            // A phone ad starts a call task with the ad's number, and its click is logged and
            // cleared in the same way as the store ad.
            Assert.Equal("5550199", PhoneCallTask.LastPhoneNumber);
            Phone.WaitForRequest(mark, "GET /Serve2/LogAdClick", "textAdId=14");
            Phone.WaitFor(() => !Phone.SavedSettings().Contains("<ClickedAdId>"), "the logged call to be cleared");
            Phone.Run(() => Phone.LayoutRoot.Children.Remove(banner));
        }

        [Fact]
        public void NetworkPropertiesChangedOnAShownBannerReachTheNextRequest()
        {
            var loaded = new List<TextAdInfo>();
            var banner = Phone.AddBanner("text-banner", loaded);
            try
            {
                Phone.WaitFor(() => loaded.Count == 1, "the first ad");
                var mark = Phone.RequestCount;
                // Emptying the cache forces the hide and show below to ask the server, so the
                // request must carry the values changed on the shown banner.
                Phone.EmptyBannerCache();
                Phone.Run(() =>
                {
                    banner.AppKey = "changed-app-key";
                    banner.AdUnitId = "image-banner";
                    banner.IsTest = true;
                    banner.Visibility = Visibility.Collapsed;
                    banner.Visibility = Visibility.Visible;
                });
                // The wait returns the matched request line, whose last argument must be the new
                // isTest value.
                Assert.EndsWith("isTest=True", Phone.WaitForRequest(mark, "GET /Serve2/GetAd", "appKey=changed-app-key hostAppId=image-banner"));
            }
            finally
            {
                Phone.Run(() => Phone.LayoutRoot.Children.Remove(banner));
            }
        }
    }
}
