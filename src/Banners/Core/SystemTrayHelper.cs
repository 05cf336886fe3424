/*
 * Computes the phone's system tray height. It returns 0 when the tray is hidden. Otherwise it
 * picks a base height from the root frame's orientation and divides it by the display scale
 * factor. If reading the scale factor or the orientation fails, it uses a scale of 1 and the
 * portrait height.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;


namespace TelvoVan.Banners.Core
{
    /// <summary>
    /// Helper static class for SystemTray height calculation.
    /// </summary>
    public static class SystemTrayHelper
    {
        /// <summary>
        /// Calculates the current System Tray height.
        /// </summary>
        public static double TrueSystemTrayHeight
        {
            get
            {
                //If not visible, return 0
                if (SystemTray.IsVisible == false)
                {
                    return 0;
                }

                // ScaleFactor is a percentage, so 150 becomes 1.5. A zero or negative result is
                // thrown, caught and reset to 1, so the final division never divides by zero or a
                // negative number.
                double scaleFactor = 1;
                try
                {
                    scaleFactor = Application.Current.Host.Content.ScaleFactor / 100.0;

                    if (scaleFactor <= 0)
                    {
                        throw new Exception("Scale factor is negative or zero");
                    }
                }
                catch
                {
                    scaleFactor = 1;
                }

                // The value 32 stays in place if the root visual is not a PhoneApplicationFrame
                // (the empty catch swallows the cast failure) or if the orientation is None or
                // matches no case.
                var trueSystemTrayHeight = 32.0;
                var currentOrientation = PageOrientation.Portrait;
                try
                {
                    currentOrientation = ((PhoneApplicationFrame)Application.Current.RootVisual).Orientation;
                    switch (currentOrientation)
                    {
                        // All three landscape variants use 72, and all three portrait variants use
                        // 32.
                        case PageOrientation.Landscape:
                            trueSystemTrayHeight = 72;
                            break;
                        case PageOrientation.LandscapeLeft:
                            trueSystemTrayHeight = 72;
                            break;
                        case PageOrientation.LandscapeRight:
                            trueSystemTrayHeight = 72;
                            break;
                        case PageOrientation.Portrait:
                            trueSystemTrayHeight = 32;
                            break;
                        case PageOrientation.PortraitDown:
                            trueSystemTrayHeight = 32;
                            break;
                        case PageOrientation.PortraitUp:
                            trueSystemTrayHeight = 32;
                            break;
                    }
                }
                catch
                {
                }

                // For example, landscape at ScaleFactor 160 gives 72 / 1.6 = 45, and portrait at
                // ScaleFactor 100 gives 32 / 1.0 = 32.
                return trueSystemTrayHeight / scaleFactor;
            }
        }
    }
}
