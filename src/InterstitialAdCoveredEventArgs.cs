/*
 * Holds the element found covering an interstitial ad; unlike the other argument types here, it
 * does not derive from EventArgs.
 */
using System.Windows;


namespace TelvoVan
{
    public sealed class InterstitialAdCoveredEventArgs
    {
        public FrameworkElement CulpritElement { get; private set; }

        public InterstitialAdCoveredEventArgs(FrameworkElement culpritElement)
        {
            this.CulpritElement = culpritElement;
        }
    }
}
