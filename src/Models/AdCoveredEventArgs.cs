/*
 * Event arguments carrying a single FrameworkElement, set in the constructor and read-only to
 * handlers.
 */
using System;
using System.Windows;

namespace TelvoVan.Models
{
    public class AdCoveredEventArgs : EventArgs
    {
        public FrameworkElement CulpritElement { get; private set; }

        public AdCoveredEventArgs(FrameworkElement culpritElement)
        {
            CulpritElement = culpritElement;
        }
    }
}
