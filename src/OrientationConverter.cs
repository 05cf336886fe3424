/*
 * Reduces a PageOrientation to one of two strings for interstitial requests, folding every
 * landscape variant into Landscape and everything else into Portrait.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using TelvoVan;


namespace TelvoVan
{
    /// <summary>
    /// Orientation converter for Interstitials to use
    /// </summary>
    internal static class OrientationConverter
    {
        /// <summary>
        /// Normalizes to Portrait or Landscape
        /// </summary>
        /// <param name="orientation">Orientation</param>
        /// <returns>Orientation string "Portrait" or "Landscape"</returns>
        public static string GetNormalizedString(PageOrientation orientation)
        {
            // The parameter is reassigned and then passed through ToString, so the result is the
            // enum member name, "Landscape" or "Portrait".
            switch (orientation)
            {
                // LandscapeLeft and LandscapeRight collapse into Landscape, so LandscapeRight
                // returns "Landscape".
                case PageOrientation.Landscape:
                    orientation = PageOrientation.Landscape;
                    break;
                case PageOrientation.LandscapeLeft:
                    orientation = PageOrientation.Landscape;
                    break;
                case PageOrientation.LandscapeRight:
                    orientation = PageOrientation.Landscape;
                    break;
                // None, the portrait variants and any unlisted value all become Portrait; for
                // example, PortraitDown returns "Portrait".
                case PageOrientation.None:
                    orientation = PageOrientation.Portrait;
                    break;
                case PageOrientation.Portrait:
                    orientation = PageOrientation.Portrait;
                    break;
                case PageOrientation.PortraitDown:
                    orientation = PageOrientation.Portrait;
                    break;
                case PageOrientation.PortraitUp:
                    orientation = PageOrientation.Portrait;
                    break;
                default:
                    orientation = PageOrientation.Portrait;
                    break;
            }

            return orientation.ToString();
        }
    }
}
