/*
 * Event arguments carrying raw image bytes. The constructor stores the array reference as given.
 */
using System;

namespace TelvoVan.Models
{
    internal class ImageLoadedEventArgs : EventArgs
    {
        public byte[] ImageData { get; private set; }
        public ImageLoadedEventArgs(byte[] imageData)
        {
            ImageData = imageData;
        }
    }
}
