/*
 * Event arguments wrapping a single exception, assigned in the constructor and read-only to
 * subscribers.
 */
using System;

namespace TelvoVan
{
    public class AdLoadingErrorEventArgs : EventArgs
    {
        public System.Exception Error { get; private set; }

        public AdLoadingErrorEventArgs(System.Exception error)
        {
            Error = error;
        }
    }
}
