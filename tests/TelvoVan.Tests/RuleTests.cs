/*
 * Tests of rules that need no view and no server: query string building, orientation names, the
 * text and interstitial ad caches, the system tray height, and the saved installation settings.
 * The caches, the frame's orientation and the host's scale factor are static and shared, so tests
 * restore what they change or overwrite what they read.
 */
using System.Reflection;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows;
using TelvoVan.Banners.Core;
using TelvoVan.Models;
using Xunit;

namespace TelvoVan.Tests
{
    /// <summary>
    /// The library's rules that need no view and no server.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void QueryStringBuilderKeepsOrderAndEncodesNamesAndValues()
        {
            var builder = new QueryStringBuilder();
            Assert.Equal(string.Empty, builder.ToString());

            builder.AddArgument("b", "2");
            builder.AddArgument("a b", "x&y=z");
            builder.AddArgument("b", "é");

            // Trace: order and the duplicate "b" are kept; the space becomes "+", "&" becomes %26,
            // "=" becomes %3D, and "é" becomes its UTF-8 bytes %C3%A9.
            Assert.Equal("b=2&a+b=x%26y%3Dz&b=%C3%A9", builder.ToString());
        }

        [Fact]
        public void OrientationConverterNormalizesEveryOrientation()
        {
            foreach (PageOrientation orientation in Enum.GetValues(typeof(PageOrientation)))
            {
                // Any value with a Landscape bit is named "Landscape", and every other value, one
                // with no Landscape bit, is named "Portrait".
                var expected = (orientation & PageOrientation.Landscape) != 0 ? "Landscape" : "Portrait";
                Assert.Equal(expected, OrientationConverter.GetNormalizedString(orientation));
            }
        }

        [Fact]
        public void AdCacherCountsAnAdStaleOneSecondEarlyAndValidInSecondsTruncatesAndClamps()
        {
            AdCacher.Cache(new TextAdInfo { TextAdId = 7 });

            // An ad cached just now already counts as stale for a 1 second lifetime but not for 2:
            // it is stale one second early.
            Assert.False(AdCacher.IsAdAvailable(1));
            Assert.True(AdCacher.IsAdAvailable(2));
            Assert.Equal(7, AdCacher.GetAd().TextAdId);
            // Just after caching, a 60 second lifetime leaves 59 whole seconds, and a negative
            // lifetime clamps to 0.
            Assert.Equal(59, AdCacher.ValidInSeconds(60));
            Assert.Equal(0, AdCacher.ValidInSeconds(-5));
        }

        [Fact]
        public void InterstitialAdCacherKeepsAnAd120SecondsAndGetAdEmptiesIt()
        {
            var ad = new InterstitialAdInfo { SizedAdId = "1" };
            // The cache time is moved back by reflection to test the 120 second limit without
            // waiting.
            var cachedAdField = typeof(InterstitialAdCacher).GetField("cachedAd", BindingFlags.NonPublic | BindingFlags.Static);

            InterstitialAdCacher.Cache(ad, new BitmapImage());
            Assert.True(InterstitialAdCacher.IsAdAvailable());
            ((InterstitialCachedAd)cachedAdField.GetValue(null)).CachedOn = DateTimeOffset.Now.AddSeconds(-119);
            Assert.True(InterstitialAdCacher.IsAdAvailable());
            ((InterstitialCachedAd)cachedAdField.GetValue(null)).CachedOn = DateTimeOffset.Now.AddSeconds(-120);
            Assert.False(InterstitialAdCacher.IsAdAvailable());

            // GetAd returns even a stale ad, then empties the cache, so the next call gives null.
            Assert.Same(ad, InterstitialAdCacher.GetAd().AdInfo);
            Assert.Null(InterstitialAdCacher.GetAd());
            Assert.False(InterstitialAdCacher.IsAdAvailable());
        }

        [Fact]
        public void TrueSystemTrayHeightFollowsTrayOrientationAndScale()
        {
            Phone.Run(() =>
            {
                var content = Application.Current.Host.Content;
                try
                {
                    SystemTray.IsVisible = false;
                    // Worked values: hidden gives 0, portrait gives 32, landscape gives 72, and at
                    // scale 150 the landscape 72 becomes 72 / 1.5 = 48.
                    Assert.Equal(0, SystemTrayHelper.TrueSystemTrayHeight);
                    SystemTray.IsVisible = true;
                    Assert.Equal(32, SystemTrayHelper.TrueSystemTrayHeight);
                    Phone.Frame.SetOrientation(PageOrientation.LandscapeRight);
                    Assert.Equal(72, SystemTrayHelper.TrueSystemTrayHeight);
                    content.ScaleFactor = 150;
                    Assert.Equal(48, SystemTrayHelper.TrueSystemTrayHeight);
                }
                finally
                {
                    content.ScaleFactor = 100;
                    Phone.Frame.SetOrientation(PageOrientation.PortraitUp);
                }
            });
        }

        [Fact]
        public void SettingsKeepOneInstallationIdAndInstallationInfoDescribesTheDevice()
        {
            Phone.RemoveSettings();
            var first = SettingsManager.GetSettings().InstallationId;
            Assert.NotEqual(Guid.Empty, first);
            // The installation id is created once and saved, so a second read gives the same Guid.
            Assert.Equal(first, SettingsManager.GetSettings().InstallationId);

            var info = Phone.Run(() => SettingsManager.GetInstallationInfo("app", first.ToString("N"), "XAML", "9.0.0.4"));

            Assert.Equal(System.Globalization.CultureInfo.CurrentCulture.Name, info.Culture);
            Assert.Equal(100, info.ScaleFactor);
            Assert.Equal(768, info.ScreenWidth);
            Assert.Equal(1280, info.ScreenHeight);
            Assert.Equal(320, info.DPI);
            // Worked value: 768 / 320 = 2.4 and 1280 / 320 = 4 inches, so the diagonal is √(5.76 +
            // 16) ≈ 4.665.
            Assert.Equal(Math.Sqrt(2.4 * 2.4 + 4 * 4), info.ScreenDiagonal.Value, 6);
        }
    }
}
