using System;

namespace TelvoVan.Models
{
    /// <summary>
    /// Describes an advertisment.
    /// </summary>
    public class TextAdInfo
    {
        /// <summary>
        /// ID of the advertisment.
        /// </summary>
        public int TextAdId { get; set; }

        /// <summary>
        /// First line of advertisment text.
        /// </summary>
        public string Line1 { get; set; }

        /// <summary>
        /// Second line of advertisment text.
        /// </summary>
        public string Line2 { get; set; }

        /// <summary>
        /// Third line of advertisment text.
        /// </summary>
        public string Line3 { get; set; }

        /// <summary>
        /// Fourth line of advertisment text.
        /// </summary>
        public string Line4 { get; set; }

        /// <summary>
        /// Marketplace app ID of the advertised app.
        /// </summary>
        public string MarketplaceAppId { get; set; }

        /// <summary>
        /// Link to an advertised page.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Timestamp of the last update of the ad.
        /// </summary>
        public DateTime UpdatedOn { get; set; }

        /// <summary>
        /// No documentation comments cover ImageURL through ShowLogo; their use is defined outside
        /// this class.
        /// </summary>
        public string ImageURL { get; set; }

        public string PhoneNumber { get; set; }

        public string Hash { get; set; }

        public string AdType { get; set; }

        public long Time { get; set; }

        public bool ShowLogo { get; set; }
    }
}
