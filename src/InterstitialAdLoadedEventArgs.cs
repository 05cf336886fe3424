/*
 * Carries the ad passed to AdLoaded handlers; InterstitialAd also reuses it for AdClosed.
 */
using System;

namespace TelvoVan
{
    public sealed class InterstitialAdLoadedEventArgs : EventArgs
    {
        public InterstitialAdInfo NewAd { get; private set; }

        public InterstitialAdLoadedEventArgs(InterstitialAdInfo newAd)
        {
            this.NewAd = newAd;
        }
    }
}
