using System.IO.IsolatedStorage;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using AdServer;
using Microsoft.Extensions.Hosting;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using TelvoVan.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelvoVan.Tests
{
    /// <summary>
    /// Plays the phone app for the tests: one application whose root is a frame showing a page, the
    /// UI thread that the library runs on, and the stand-in ad server, which the proxy setting
    /// points the library's host names at.
    /// </summary>
    internal static class Phone
    {
        internal static readonly PhoneApplicationFrame Frame = Run(() =>
        {
            var frame = new PhoneApplicationFrame { Content = new PhoneApplicationPage { Content = new Grid() } };
            new Application().RootVisual = frame;
            return frame;
        });

        /// <summary>
        /// Starts the application and the server before any test's first call.
        /// </summary>
        static Phone()
        {
            var server = AdServerApp.Build(new[] { "--urls", "http://127.0.0.1:0" });
            server.Start();
            WebRequest.DefaultWebProxy = new WebProxy(server.Urls.First());
        }

        internal static PhoneApplicationPage Page
        {
            get { return (PhoneApplicationPage)Frame.Content; }
        }

        /// <summary>
        /// The page's panel.
        /// </summary>
        internal static Grid LayoutRoot
        {
            get { return (Grid)Page.Content; }
        }

        /// <summary>
        /// Runs action on the UI thread and waits for it.
        /// </summary>
        internal static void Run(Action action)
        {
            Run<object>(() =>
            {
                action();
                return null;
            });
        }

        /// <summary>
        /// Runs function on the UI thread and returns its result, or throws what it threw.
        /// </summary>
        internal static T Run<T>(Func<T> function)
        {
            T result = default(T);
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        result = function();
                    }
                    catch (Exception e)
                    {
                        error = ExceptionDispatchInfo.Capture(e);
                    }
                    done.Set();
                });
                done.Wait();
            }
            error?.Throw();
            return result;
        }

        /// <summary>
        /// Waits up to ten seconds until condition holds on the UI thread.
        /// </summary>
        internal static void WaitFor(Func<bool> condition, string what)
        {
            var deadline = DateTime.Now.AddSeconds(10);
            while (!Run(condition))
            {
                Assert.True(DateTime.Now < deadline, "Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// The number of requests the server has had.
        /// </summary>
        internal static int RequestCount
        {
            get { return AdServerApp.Requests.Count; }
        }

        /// <summary>
        /// The server's requests after the first mark ones.
        /// </summary>
        internal static List<string> RequestsAfter(int mark)
        {
            return AdServerApp.Requests.Skip(mark).ToList();
        }

        /// <summary>
        /// Waits for the first request after the first mark ones that starts with methodAndPath and
        /// holds field.
        /// </summary>
        internal static string WaitForRequest(int mark, string methodAndPath, string field = "")
        {
            Func<string, bool> matches = line => (line + " ").StartsWith(methodAndPath + " ") && line.Contains(field);
            WaitFor(() => RequestsAfter(mark).Any(matches), methodAndPath + " " + field);
            return RequestsAfter(mark).First(matches);
        }

        /// <summary>
        /// Puts a banner for adUnitId on the page after the setup, with the text ad cache empty, and
        /// collects the ads it announces.
        /// </summary>
        internal static AdControl AddBanner(string adUnitId, List<TextAdInfo> loaded, Action<AdControl> setup = null)
        {
            EmptyBannerCache();
            return Run(() =>
            {
                var banner = new AdControl { AppKey = "test-app-key", AdUnitId = adUnitId };
                banner.AdLoaded += (sender, e) => loaded.Add(e.NewAd);
                setup?.Invoke(banner);
                LayoutRoot.Children.Add(banner);
                return banner;
            });
        }

        /// <summary>
        /// Initializes the library and creates a test interstitial for adUnitId, with the
        /// interstitial cache empty; setup hooks its events.
        /// </summary>
        internal static InterstitialAd NewInterstitial(string adUnitId, Action<InterstitialAd> setup)
        {
            InterstitialAdCacher.GetAd();
            return Run(() =>
            {
                TelvoVanClient.Initialize("test-app-key");
                var interstitial = new InterstitialAd(adUnitId, true);
                setup(interstitial);
                return interstitial;
            });
        }

        /// <summary>
        /// The interstitial's view in the open popup, or null; called on the UI thread.
        /// </summary>
        internal static InterstitialUserControl OpenView()
        {
            return VisualTreeHelper.GetOpenPopups().Select(popup => popup.Child).OfType<InterstitialUserControl>().SingleOrDefault();
        }

        /// <summary>
        /// Empties the text ad cache that all banners share.
        /// </summary>
        internal static void EmptyBannerCache()
        {
            typeof(AdCacher).GetField("cachedAd", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>
        /// The banner's private field of that name.
        /// </summary>
        internal static T Part<T>(AdControl banner, string field)
        {
            return (T)typeof(AdControl).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(banner);
        }

        /// <summary>
        /// The saved settings as text, or empty while they cannot be read.
        /// </summary>
        internal static string SavedSettings()
        {
            try
            {
                using (var stream = IsolatedStorageFile.GetUserStoreForApplication().OpenFile("_TelvoVan\\settings.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return new StreamReader(stream).ReadToEnd();
                }
            }
            catch (IOException)
            {
                return string.Empty;
            }
            catch (IsolatedStorageException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Removes the saved settings, as on a first start.
        /// </summary>
        internal static void RemoveSettings()
        {
            TelvoVanTrackingSDK.State = TelvoVanTrackingState.Idle;
            var store = IsolatedStorageFile.GetUserStoreForApplication();
            if (store.FileExists("_TelvoVan\\settings.xml"))
            {
                store.DeleteFile("_TelvoVan\\settings.xml");
            }
        }
    }
}
