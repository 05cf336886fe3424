/*
 * Holds at most one downloaded interstitial, shared by all InterstitialAd instances, together with
 * the time it was cached. Cache replaces any earlier ad, GetAd hands it out once and empties the
 * slot, and IsAdAvailable treats it as fresh for 120 seconds.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;

namespace TelvoVan
{
    class InterstitialAdCacher
    {
        static object thisLock = new object();
        static InterstitialCachedAd cachedAd;

        /// <summary>
        /// Returns null when the slot is empty. Reading and clearing under the lock means two
        /// callers cannot both receive the same ad.
        /// </summary>
        public static InterstitialCachedAd GetAd()
        {
            lock (thisLock)
            {
                InterstitialCachedAd response = cachedAd;
                cachedAd = null;

                return response;
            }
        }

        public static void Cache(InterstitialAdInfo interstitialAdInfo, BitmapImage bitmapImage)
        {            
            lock (thisLock)
            {
                var interstitialCachedAd = new InterstitialCachedAd();
                interstitialCachedAd.AdInfo = interstitialAdInfo;
                interstitialCachedAd.CachedOn = DateTimeOffset.Now;
                interstitialCachedAd.Image = bitmapImage;
                cachedAd = interstitialCachedAd;
            }
        }

        public static bool IsAdAvailable()
        {
            // This check does not take the lock, so it can disagree with a concurrent GetAd; it reads
            // the shared field once, so a GetAd in between cannot leave it reading null.
            var ad = cachedAd;
            if (ad == null)
            {
                return false;
            }

            // An ad cached at time t counts as fresh before t + 120 seconds; at exactly 120
            // seconds this returns false.
            var cachedExpirationDate = ad.CachedOn.AddSeconds(120);
            if (DateTimeOffset.Now.CompareTo(cachedExpirationDate) >= 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gives the seconds left in a refreshInterval window, truncated and floored at 0. For
        /// example, with refreshInterval 60 and the ad cached 45.7 seconds ago, 14.3 becomes 14. It
        /// reads cachedAd directly, so the slot must be filled when it is called.
        /// </summary>
        public static int ValidInSeconds(int refreshInterval)
        {
            DateTimeOffset expirationDate = cachedAd.CachedOn.AddSeconds(refreshInterval);
            TimeSpan remainingTime = expirationDate - DateTimeOffset.Now;

            var val = (int)remainingTime.TotalSeconds;
            if (val > 0)
            {
                return val;
            }

            return 0;
        }
    }
}
