// The example: plays a phone app on the Windows Phone SDK stand-in. On the UI thread it starts an
// application whose root is a frame showing a page, initializes the library, starts tracking, puts a
// banner on the page and loads an interstitial, which it shows when it has loaded and closes three
// seconds later. It prints each event and ends by itself.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using TelvoVan;

var closed = new ManualResetEventSlim();
Deployment.Current.Dispatcher.BeginInvoke(() =>
{
    var page = new PhoneApplicationPage { Content = new Grid() };
    new Application().RootVisual = new PhoneApplicationFrame { Content = page };

    TelvoVanClient.Initialize("example-app-key");
    TelvoVanTrackingSDK.StartTracking("example-app");

    var banner = new AdControl { AppKey = "example-app-key", AdUnitId = "example-banner", IsTest = true };
    banner.AdLoaded += (sender, e) => Console.WriteLine("Banner AdLoaded: {0} ad {1}: {2}", e.NewAd.AdType, e.NewAd.TextAdId,
        string.Join(" / ", new[] { e.NewAd.Line1, e.NewAd.Line2, e.NewAd.Line3, e.NewAd.Line4 }.Where(line => line != null)));
    banner.AdLoadingError += (sender, e) => Console.WriteLine("Banner AdLoadingError: " + e.Error.Message);
    banner.AdClick += (sender, e) => Console.WriteLine("Banner AdClick: " + e.Ad.TextAdId);
    ((Grid)page.Content).Children.Add(banner);

    var interstitial = new InterstitialAd("example-interstitial");
    var closeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
    closeTimer.Tick += (sender, e) =>
    {
        closeTimer.Stop();
        interstitial.Close();
    };
    interstitial.AdLoaded += (sender, e) =>
    {
        Console.WriteLine("Interstitial AdLoaded: ad " + e.NewAd.SizedAdId);
        interstitial.ShowAd();
        closeTimer.Start();
    };
    interstitial.AdLoadingError += (sender, e) => Console.WriteLine("Interstitial AdLoadingError: " + e.Error.Message);
    interstitial.AdClick += (sender, e) => Console.WriteLine("Interstitial AdClick: ad " + e.Ad.SizedAdId);
    interstitial.NoAd += (sender, e) => Console.WriteLine("Interstitial NoAd: " + e.Message);
    interstitial.AdClosed += (sender, e) =>
    {
        Console.WriteLine("Interstitial AdClosed");
        closed.Set();
    };
    interstitial.LoadAd();
});

// The banner logs its impression three seconds after its ad shows; the last second lets it reach the server.
closed.Wait(TimeSpan.FromSeconds(10));
Thread.Sleep(1000);
