/*
 * Pairs an ad's info with its decoded image and the time it was cached.
 */
using System;
using System.Windows.Media.Imaging;

namespace TelvoVan
{
    class InterstitialCachedAd
    {
        public DateTimeOffset CachedOn { get; set; }
        public InterstitialAdInfo AdInfo { get; set; }
        public BitmapImage Image { get; set; }
    }
}
