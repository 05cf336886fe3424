/*
 * Pairs a TextAdInfo with the time it was stored, as used by AdCacher.
 */
using System;

namespace TelvoVan.Models
{
    internal sealed class CachedAd
    {
        public DateTimeOffset CachedOn { get; set; }
        public TextAdInfo AdInfo { get; set; }
    }
}
