using System.Net;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using Xunit;
using Launcher = Windows.System.Launcher;

namespace TelvoVan.Tests
{
    /// <summary>
    /// The interstitial against the stand-in server, shown when it has loaded as an app
    /// would show it.
    /// </summary>
    public class InterstitialTests
    {
        [Fact]
        public void CreatingAnInterstitialBeforeInitializeThrows()
        {
            // The flag is set directly so that the constructor's check fails; the message only has
            // to start with the text, so more detail may follow it.
            TelvoVanClient.IsInitialized = false;

            var error = Assert.ThrowsAny<Exception>(() => Phone.Run(() => new InterstitialAd("example-interstitial")));

            Assert.StartsWith("Not initialized.", error.Message);
        }

        [Fact]
        public void LoadAdAnnouncesTheAdOnceItIsFresh()
        {
            var mark = Phone.RequestCount;
            var fresh = new List<bool>();
            var loaded = new List<InterstitialAdInfo>();
            var interstitial = Phone.NewInterstitial("example-interstitial", ad => ad.AdLoaded += (sender, e) =>
            {
                loaded.Add(e.NewAd);
                // Freshness is read inside the handler, so it shows that the ad is already cached
                // when AdLoaded is raised.
                fresh.Add(ad.IsFreshInterstitialAvailable);
            });

            Phone.Run(() => interstitial.LoadAd());

            Phone.WaitFor(() => loaded.Count == 1, "AdLoaded");
            Assert.Equal("501", loaded[0].SizedAdId);
            Assert.Equal(new[] { true }, fresh);
            Assert.Contains("hostAppId=example-interstitial installationId=", Phone.WaitForRequest(mark, "POST /ServeInt/GetAd"));
            // Both asserts match the same GetAd post: the first checks the unit and installation
            // id, the second checks that the line ends with the orientation and test flag in that
            // order.
            Assert.EndsWith("viewMode=Portrait isTest=True", Phone.WaitForRequest(mark, "POST /ServeInt/GetAd"));
            Phone.WaitForRequest(mark, "GET /interstitials/501.png");
            // GetAd removes the cached ad and leaves the cache empty, so the next test starts
            // without one.
            InterstitialAdCacher.GetAd();
        }

        [Fact]
        public void ShowAdOpensTheCachedAdLogsItAfterASecondAndOtherwiseLoadsAndShowsAtOnce()
        {
            var loaded = 0;
            var interstitial = Phone.NewInterstitial("example-interstitial", ad => ad.AdLoaded += (sender, e) =>
            {
                loaded++;
                ad.ShowAd();
            });
            try
            {
                var mark = Phone.RequestCount;
                Phone.Run(() => interstitial.LoadAd());
                Phone.WaitFor(() => Phone.OpenView() != null, "the popup");
                var opened = DateTime.Now;
                var view = Phone.Run(Phone.OpenView);
                // The popup opened from the cache shows the cached bitmap, which has no UriSource;
                // compare the network address the image has when ShowAd loads on its own below.
                Assert.Null(((BitmapImage)view.image.Source).UriSource);

                Phone.Run(() => interstitial.ShowAd());
                // A ShowAd call while the popup is open keeps the same view and does not load
                // again: one GetAd in total and loaded still 1.
                Assert.Same(view, Phone.Run(Phone.OpenView));
                Assert.Contains("sizedAdId=501", Phone.WaitForRequest(mark, "POST /ServeInt/LogAd"));
                // The view is logged about a second after it opens; the range 0.8 to 3 s allows
                // for timing jitter.
                Assert.InRange((DateTime.Now - opened).TotalSeconds, 0.8, 3);
                Assert.Single(Phone.RequestsAfter(mark), line => line.StartsWith("POST /ServeInt/GetAd"));
                Assert.Equal(1, loaded);

                Phone.Run(() => interstitial.Close());
                Phone.WaitFor(() => Phone.OpenView() == null, "the popup to close");
                // After the close the cache is empty, so ShowAd loads and shows at once; that
                // raises AdLoaded a second time, and the image comes from its web address.
                Phone.Run(() => interstitial.ShowAd());
                Phone.WaitFor(() => Phone.OpenView() != null, "the popup of the ad loaded to show");
                Assert.Equal("http://files.adnetwork.example/interstitials/501.png", ((BitmapImage)Phone.Run(Phone.OpenView).image.Source).UriSource.ToString());
                Assert.Equal(2, loaded);
            }
            finally
            {
                Phone.Run(() => interstitial.Close());
            }
        }

        [Fact]
        public void ATapIsIgnoredInTheFirstSecondAndThenOpensTheClickLogAddress()
        {
            var clicks = new List<InterstitialAdInfo>();
            var interstitial = Phone.NewInterstitial("example-interstitial", ad =>
            {
                ad.AdLoaded += (sender, e) => ad.ShowAd();
                ad.AdClick += (sender, e) => clicks.Add(e.Ad);
            });
            try
            {
                Phone.Run(() => interstitial.LoadAd());
                Phone.WaitFor(() => Phone.OpenView() != null, "the popup");
                Launcher.LastUri = null;
                // A tap in the popup's first second is ignored: no AdClick and no launch.
                Phone.Run(() => Phone.OpenView().image.SimulateTap());
                Assert.Empty(clicks);
                Assert.Null(Launcher.LastUri);

                // The wait taps again on every poll until one tap lands after the first second.
                Phone.WaitFor(() =>
                {
                    Phone.OpenView().image.SimulateTap();
                    return clicks.Count > 0;
                }, "a tap after the first second");
                Assert.Equal("501", Assert.Single(clicks).SizedAdId);
                // A click opens the network's click-log address with the sized ad id in the query.
                Assert.StartsWith("http://s.adnetwork.example/ServeInt/LogClick?", Launcher.LastUri.ToString());
                Assert.Contains("sizedAdId=501", Launcher.LastUri.Query);
            }
            finally
            {
                Phone.Run(() => interstitial.Close());
            }
        }

        [Fact]
        public void TheCloseButtonAndCloseCloseThePopupAndShowAdWorksAgain()
        {
            var closed = 0;
            var interstitial = Phone.NewInterstitial("example-interstitial", ad =>
            {
                ad.AdLoaded += (sender, e) => ad.ShowAd();
                ad.AdClosed += (sender, e) => closed++;
            });
            try
            {
                Phone.Run(() => interstitial.LoadAd());
                // The close button is awaited until it becomes visible, because it is not shown as
                // soon as the popup opens.
                Phone.WaitFor(() => Phone.OpenView()?.CloseButtonGrid.Visibility == Visibility.Visible, "the close button");
                Phone.Run(() => Phone.OpenView().CloseButtonGrid.SimulateTap());
                Phone.WaitFor(() => closed == 1 && Phone.OpenView() == null, "AdClosed");

                // After the popup is closed with its button, ShowAd still works, and Close raises
                // AdClosed a second time.
                Phone.Run(() => interstitial.ShowAd());
                Phone.WaitFor(() => Phone.OpenView() != null, "the popup again");
                Phone.Run(() => interstitial.Close());
                Phone.WaitFor(() => closed == 2 && Phone.OpenView() == null, "AdClosed again");
            }
            finally
            {
                Phone.Run(() => interstitial.Close());
            }
        }

        [Fact]
        public void TurningThePhoneRebuildsThePopupTurned()
        {
            var interstitial = Phone.NewInterstitial("example-interstitial", ad => ad.AdLoaded += (sender, e) => ad.ShowAd());
            try
            {
                Phone.Run(() => interstitial.LoadAd());
                Phone.WaitFor(() => Phone.OpenView() != null, "the popup");
                var portraitView = Phone.Run(Phone.OpenView);

                // Turning the frame does not alter the open view: the popup is rebuilt with a new
                // view whose outer frame is rotated.
                Phone.Run(() => Phone.Frame.SetOrientation(PageOrientation.LandscapeLeft));
                Phone.WaitFor(() => Phone.OpenView().outerFrame.RenderTransform != null, "the turned view");
                Phone.Run(() =>
                {
                    var view = Phone.OpenView();
                    Assert.NotSame(portraitView, view);
                    var turn = (TransformGroup)view.outerFrame.RenderTransform;
                    Assert.Equal(90, ((RotateTransform)turn.Children[0]).Angle);
                    Assert.Equal(480, ((TranslateTransform)turn.Children[1]).X);
                    // Worked value: (800 − 72) × 5/6 = 728 × 5/6 ≈ 606.67, compared to six decimal
                    // places.
                    Assert.Equal(800 * 5 / 6.0 - 72 * 5 / 6.0, view.image.Width, 6);
                });
            }
            finally
            {
                Phone.Run(() =>
                {
                    Phone.Frame.SetOrientation(PageOrientation.PortraitUp);
                    interstitial.Close();
                });
            }
        }

        [Fact]
        public void AShowAdThatEndsInNoAdOrALoadingErrorLeavesLaterShowAdCallsWorking()
        {
            var noAd = new List<string>();
            var errors = new List<Exception>();
            var interstitial = Phone.NewInterstitial("example-interstitial", ad => ad.AdLoadingError += (sender, e) => errors.Add(e.Error));
            var unknownUnit = Phone.NewInterstitial("unknown-unit", ad => ad.NoAd += (sender, e) => noAd.Add(e.Message));
            var proxy = WebRequest.DefaultWebProxy;
            try
            {
                // The server has no ad for "unknown-unit", so ShowAd ends in NoAd.
                Phone.Run(() => unknownUnit.ShowAd());
                Phone.WaitFor(() => noAd.Count == 1, "NoAd");

                // A proxy on a local port with no listener makes the load fail, which raises
                // AdLoadingError; the proxy is put back right after.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:9");
                Phone.Run(() => interstitial.ShowAd());
                Phone.WaitFor(() => errors.Count == 1, "AdLoadingError");
                WebRequest.DefaultWebProxy = proxy;

                // ShowAd still works after the error and opens the popup.
                Phone.Run(() => interstitial.ShowAd());
                Phone.WaitFor(() => Phone.OpenView() != null, "the popup");
                // A plain LoadAd ending in NoAd for another unit leaves the shown popup open.
                Phone.Run(() => unknownUnit.LoadAd());
                Phone.WaitFor(() => noAd.Count == 2, "NoAd of a plain load");
                Assert.True(TelvoVanClient.IsInterstitialShowing);
            }
            finally
            {
                // The proxy is also restored here, so a failed assert above cannot leave it in
                // place for later tests.
                WebRequest.DefaultWebProxy = proxy;
                Phone.Run(() => interstitial.Close());
            }
        }
    }
}
