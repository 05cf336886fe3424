/*
 * Event arguments carrying one TextAdInfo, set by the constructor and read-only to handlers.
 */
using System;
using TelvoVan.Models;

namespace TelvoVan
{
    public class AdClickEventArgs : EventArgs
    {
        public TextAdInfo Ad { get; private set; }

        public AdClickEventArgs(TextAdInfo ad)
        {
            Ad = ad;
        }
    }
}
