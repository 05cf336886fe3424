/*
 * Keeps one process-wide cached TextAdInfo together with the time it was stored, with every access
 * guarded by a single lock. Freshness is judged against a caller-supplied refresh interval in
 * seconds. IsAdAvailable treats the ad as stale one second early, while ValidInSeconds counts down
 * to the full interval and clamps at zero.
 */
using System;

namespace TelvoVan.Models
{
    internal sealed class AdCacher
    {
        private static CachedAd cachedAd;

        private readonly static object thisLock = new Object();

        public static TextAdInfo GetAd()
        {
            lock (thisLock)
            {
                // Requires a prior Cache call; with nothing cached, dereferencing cachedAd throws
                // NullReferenceException.
                return cachedAd.AdInfo;
            }
        }

        public static void Cache(TextAdInfo textAdInfo)
        {
            lock (thisLock)
            {
                // Each call replaces the whole entry, so the ad and its timestamp always change
                // together.
                cachedAd = new CachedAd()
                {
                    AdInfo = textAdInfo,
                    CachedOn = DateTimeOffset.Now
                };
            }
        }

        public static Boolean IsAdAvailable(int refreshInterval)
        {
            lock (thisLock)
            {
                if (cachedAd == null) return false;
                var validUntil = cachedAd.CachedOn.AddSeconds(refreshInterval - 1);
                // Example: with an interval of 30 and the ad cached at t, validUntil is t+29s, so
                // from t+29s onward the ad is reported unavailable.
                if (DateTimeOffset.Now.CompareTo(validUntil) >= 0) return false;
                return true;
            }
        }

        public static int ValidInSeconds(int refreshInterval)
        {
            lock (thisLock)
            {
                // Like GetAd, this needs a prior Cache call. The cast truncates, so 4.9 seconds
                // left returns 4.
                var validUntil = cachedAd.CachedOn.AddSeconds(refreshInterval);
                var remainingValidityInSeconds = (int)(validUntil - DateTimeOffset.Now).TotalSeconds;
                if (remainingValidityInSeconds > 0) return remainingValidityInSeconds;
                return 0;
            }
        }
    }
}
