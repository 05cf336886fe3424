/*
 * Data describing one interstitial ad. InterstitialAd uses ImageURL for the picture, Url to decide
 * whether a tap opens a page, and SizedAdId in the click request.
 */
namespace TelvoVan
{
    public sealed class InterstitialAdInfo
    {
        public string SizedAdId { get; set; }
        public string Url { get; set; }
        public string UpdatedOn { get; set; }
        public string ImageURL { get; set; }
        public string Hash { get; set; }
        public string Time { get; set; }
        public string MarketplaceAppId { get; set; }
        public string Size { get; set; }
        public string Orientation { get; set; }
    }
}
