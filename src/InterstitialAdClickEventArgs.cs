/*
 * Carries the tapped interstitial ad to AdClick handlers.
 */
using System;


namespace TelvoVan
{
    public sealed class InterstitialAdClickEventArgs : EventArgs
    {
        public InterstitialAdInfo Ad { get; private set; }

        public InterstitialAdClickEventArgs(InterstitialAdInfo ad)
        {
            this.Ad = ad;
        }
    }
}
