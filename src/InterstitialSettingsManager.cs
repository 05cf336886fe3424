/*
 * Stores the control's persistent settings as XML in isolated storage and gathers the device, OS,
 * culture, operator and screen details used as installation info. GetSettings loads the settings
 * file. If the file is missing or unreadable, it creates settings with a new installation id and
 * tries to save them, so later launches read the same id. GetInstallationInfo leaves any field it
 * cannot read at its default, and SetNetworkInterfaceType fills the connection type in a separate
 * step.
 */
using System;
using System.Linq;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;
using System.Windows;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Info;

namespace TelvoVan
{
    ///<summary>
    ///      This class is used - internally by the control - to get/save the control settings.
    ///</summary>
    class InterstitialSettingsManager
    {
        ///<summary>
        ///      Gets the control settings object from isolated storage.
        ///</summary>
        public static InterstitialControlSettings GetSettings()
        {
            IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication();

            InterstitialControlSettings settings = null;

            // A missing file, as on a first launch, is handled the same way as an unreadable one.
            if (!storage.FileExists("_TelvoVan\\settings.xml"))
            {
                //return a new settings object, which is saved for the next launches.
                settings = CreateSettings();
            }
            else
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(InterstitialControlSettings));

                    using (var isoStream = new IsolatedStorageFileStream("_TelvoVan\\settings.xml", System.IO.FileMode.Open, storage))
                    {
                        settings = (InterstitialControlSettings)serializer.Deserialize(isoStream);

                        isoStream.Close();
                    }
                }
                catch
                {
                    // Any read or deserialization failure produces fresh settings, which means a
                    // new installation id and an overwritten file.
                    settings = CreateSettings();
                }
            }
            return settings;
        }

        /// <summary>
        /// Creates a control settings object with the installation id already generated.
        /// </summary>
        private static InterstitialControlSettings CreateSettings()
        {
            InterstitialControlSettings settings = new InterstitialControlSettings()
            {
                InstallationId = Guid.NewGuid()
            };

            // Save failures are ignored so the new settings are still returned; the id then
            // changes on every launch until a save succeeds.
            try { SaveSettings(settings); }
            catch { }
            return settings;
        }

        ///<summary>
        ///      Saves control settings object to isolated storage.
        ///</summary>
        public static void SaveSettings(InterstitialControlSettings settings)
        {
            IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication();

            // The directory is created first because the file stream below does not create missing
            // directories.
            if (!storage.DirectoryExists("_TelvoVan"))
                storage.CreateDirectory("_TelvoVan");

            XmlSerializer serializer = new XmlSerializer(typeof(InterstitialControlSettings));

            // FileMode.Create truncates any existing file, so it always holds only the latest
            // settings.
            using (var isoStream = new IsolatedStorageFileStream("_TelvoVan\\settings.xml", System.IO.FileMode.Create, storage))
            {
                serializer.Serialize(isoStream, settings);

                isoStream.Close();
            }
        }

        ///<summary>
        ///      Gets the installation info object.
        ///</summary>
        public static InterstitialInstallationInfo GetInstallationInfo(string appId, string installationId,
                                                              string devPlatform, string controlVersion)
        {
            InterstitialInstallationInfo installationInfo = new InterstitialInstallationInfo();

            // Everything sits in one try block, so the first property that throws leaves every
            // later field unset.
            try
            {   
                installationInfo.HostAppId = appId;
                
                installationInfo.InstallationId = installationId;
                installationInfo.ControlVersion = controlVersion;

                installationInfo.DeviceManufacturer = DeviceStatus.DeviceManufacturer;
                installationInfo.DeviceName = DeviceStatus.DeviceName;
                installationInfo.DeviceFirmwareVersion = DeviceStatus.DeviceFirmwareVersion;
                installationInfo.DeviceHardwareVersion = DeviceStatus.DeviceHardwareVersion;

                installationInfo.OSPlatform = Environment.OSVersion.Platform.ToString();
                installationInfo.OSVersion = Environment.OSVersion.Version.ToString();
                installationInfo.DevPlatform = devPlatform;

                installationInfo.Culture = System.Threading.Thread.CurrentThread.CurrentCulture.Name;
                installationInfo.UICulture = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
                installationInfo.MobileOperator = DeviceNetworkInformation.CellularMobileOperator;

                installationInfo.ScaleFactor = Application.Current.Host.Content.ScaleFactor;

                object physicalResolutionValue;
                // The physical resolution arrives as a Size and is truncated to whole pixels.
                if (DeviceExtendedProperties.TryGetValue("PhysicalScreenResolution", out physicalResolutionValue))
                {
                    installationInfo.ScreenWidth = (int)((Size)physicalResolutionValue).Width;
                    installationInfo.ScreenHeight = (int)((Size)physicalResolutionValue).Height;
                }

                object dpiValue;
                if (DeviceExtendedProperties.TryGetValue("RawDpiX", out dpiValue))
                {
                    installationInfo.DPI = (Double)dpiValue;
                    // A non-positive DPI is stored as -1; it is still sent, but it prevents the
                    // diagonal calculation below.
                    installationInfo.DPI = (installationInfo.DPI > 0) ? installationInfo.DPI : -1;
                }

                // Diagonal in inches is the Pythagorean length of width and height each divided by
                // DPI; for example, 768x1280 at 320 DPI gives sqrt(2.4² + 4²) ≈ 4.66.
                if (installationInfo.ScreenHeight != null && installationInfo.ScreenWidth != null
                    && installationInfo.DPI != null && (installationInfo.DPI > 0))
                    installationInfo.ScreenDiagonal = Math.Sqrt(Math.Pow(installationInfo.ScreenWidth.Value / installationInfo.DPI.Value, 2) +
                        Math.Pow(installationInfo.ScreenHeight.Value / installationInfo.DPI.Value, 2));
            }
            catch { }
            return installationInfo;
        }

        /// <summary>
        /// Takes the InstallationInfo type rather than InterstitialInstallationInfo and records the
        /// current network interface type by its enum name.
        /// </summary>
        public static void SetNetworkInterfaceType(InstallationInfo installationInfo)
        {
            installationInfo.ConnectionType = NetworkInterface.NetworkInterfaceType.ToString();
        }
    }
}
