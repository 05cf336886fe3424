/*
 * Carries the raw image bytes downloaded for an ad; InterstitialAd treats null as a failed load.
 */
using System;


namespace TelvoVan
{
    public sealed class InterstitialImageLoadedEventArgs : EventArgs
    {
        public byte[] ImageData { get; private set; }

        public InterstitialImageLoadedEventArgs(byte[] imageData)
        {
            this.ImageData = imageData;
        }
    }
}
