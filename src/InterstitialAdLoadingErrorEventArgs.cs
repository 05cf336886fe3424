/*
 * Wraps the exception passed to AdLoadingError handlers when an interstitial fails to load.
 */
using System;

namespace TelvoVan
{
    public sealed class InterstitialAdLoadingErrorEventArgs : EventArgs
    {
        public Exception Error { get; private set; }

        public InterstitialAdLoadingErrorEventArgs(Exception error)
        {
            this.Error = error;
        }
    }
}
