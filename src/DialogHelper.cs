using System.Windows;

namespace TelvoVan
{
    /// <summary>
    /// Shows developer warnings about the ad control visibility.
    /// </summary>
    internal static class DialogHelper
    {
        /// <summary>
        /// Is a message already shown
        /// </summary>
        private static bool isShowing;

        /// <summary>
        /// Displays a message describing why the ad control is not visible.
        /// </summary>
        /// <param name="adCoveredState">Covered state</param>
        public static void DisplayMessageBox(AdCoveredState adCoveredState)
        {
            // Only one warning is ever shown per process, because isShowing is set and never
            // cleared.
            if (isShowing)
            {
                return;
            }

            isShowing = true;

            string message = string.Empty;
            switch (adCoveredState)
            {
                case AdCoveredState.Resized:
                    message = "TelvoVan ad control is resized. Make sure the control is fully visible and is not hidden or resized by other elements or animations.";
                    break;
                case AdCoveredState.Transparent:
                    // The 0.9 in this text is only advice to the developer; no opacity check
                    // happens here.
                    message = "TelvoVan ad control is transparent. Make sure the control opacity is more than 0.9.";
                    break;
                case AdCoveredState.OffScreen:
                    message = "TelvoVan ad control is partly or fully off screen. Make sure the whole ad control is visible.";
                    break;
                // Any other covered state falls back to the generic covering-element message.
                default:
                    message = "Some element is covering TelvoVan ad control. Make sure the control is fully visible and is not hidden or resized by other elements or animations.";
                    break;
            }

            // MessageBox.Show blocks until the user dismisses it.
            MessageBox.Show(message);
        }
    }
}
