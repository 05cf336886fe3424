/*
 * Event arguments carrying a newly supplied TextAdInfo, assigned once in the constructor and
 * read-only afterwards.
 */
using System;
using TelvoVan.Models;

namespace TelvoVan
{
    public class AdLoadedEventArgs : EventArgs
    {
        public TextAdInfo NewAd { get; private set; }

        public AdLoadedEventArgs(TextAdInfo newAd)
        {
            NewAd = newAd;
        }
    }
}
