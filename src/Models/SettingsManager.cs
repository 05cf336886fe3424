/*
 * Keeps control settings as XML in the app's isolated storage and gathers device, screen and
 * culture details into an InstallationInfo. GetSettings reads _TelvoVan\settings.xml. When that
 * file is absent or cannot be read, it builds new settings with a fresh installation GUID and
 * tries to save them through SaveSettings. SetNetworkInterfaceType fills in the connection type
 * separately on a given InstallationInfo.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Xml.Serialization;
using Microsoft.Phone.Info;
using Microsoft.Phone.Net.NetworkInformation;

namespace TelvoVan.Models
{
	static class SettingsManager
    {
        public static ControlSettings GetSettings()
        {
            IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication();

            ControlSettings settings;
            if (isoStore.FileExists("_TelvoVan\\settings.xml"))
            {
                try
                {
                    var serializer = new XmlSerializer(typeof(ControlSettings));
                    using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream("_TelvoVan\\settings.xml", FileMode.Open, isoStore))
                    {
                        settings = (ControlSettings)serializer.Deserialize(stream);
                        stream.Close();
                        
                    }
                }
                catch
                {
                    // A file that fails to open or deserialize is replaced by new settings, so the
                    // installation id changes and the file is overwritten.
                    settings = CreateSettings();
                }
                
            }
            else
            {
                settings = CreateSettings();                    
            }

            return settings;
        }

        static ControlSettings CreateSettings()
        {
            var settings = new ControlSettings
            {
                InstallationId = Guid.NewGuid()
            };
            // Save errors are ignored; the caller still gets the settings, but with no file
            // written the next GetSettings makes another new id.
            try
            {
                SaveSettings(settings);
            }
            catch
            {
            }
            return settings;
        }

        public static void SaveSettings(ControlSettings settings)
        {
            IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication();

            // The folder must exist before the stream can create the file inside it.
            if (!isoStore.DirectoryExists("_TelvoVan"))
            {
                isoStore.CreateDirectory("_TelvoVan");
            }

            var serializer = new XmlSerializer(typeof(ControlSettings));
            // FileMode.Create replaces any existing file, so old XML never trails the new content.
            using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream("_TelvoVan\\settings.xml", FileMode.Create, isoStore))
            {
                serializer.Serialize(stream, settings);
                stream.Close();
            }
        }

        public static InstallationInfo GetInstallationInfo(
            string appId,
            string installationId, 
            string devPlatform,
            String controlVersion)
        {
            var installationInfo = new InstallationInfo();

            // Any exception stops filling in fields; those already set are kept and the partial
            // object is returned.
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
                installationInfo.Culture = CultureInfo.CurrentCulture.Name;
                installationInfo.UICulture = CultureInfo.CurrentUICulture.Name;
                installationInfo.MobileOperator = DeviceNetworkInformation.CellularMobileOperator;

                installationInfo.ScaleFactor = Application.Current.Host.Content.ScaleFactor;
                object physicalScreenResolution;

                // Screen size stays unset when the device does not report
                // PhysicalScreenResolution.
                if(DeviceExtendedProperties.TryGetValue("PhysicalScreenResolution", out physicalScreenResolution))
                {
                    installationInfo.ScreenWidth = (int)((System.Windows.Size)physicalScreenResolution).Width;
                    installationInfo.ScreenHeight = (int)((System.Windows.Size)physicalScreenResolution).Height;
                }


                object dpiX;
                
                if(DeviceExtendedProperties.TryGetValue("RawDpiX", out dpiX))
                {
                    // A DPI that is not positive is stored as -1, which the check below skips.
                    installationInfo.DPI = (double?)dpiX > 0 ? (double?)dpiX : (double?)-1;
                }
            
                // Diagonal in inches from pixels over DPI; e.g. 480 by 800 at 200 DPI gives 2.4
                // and 4, so about 4.66.
                if (installationInfo.ScreenHeight != null && installationInfo.ScreenWidth != null && installationInfo.DPI != null && installationInfo.DPI > 0)
                {
                    installationInfo.ScreenDiagonal = Math.Sqrt(Math.Pow(installationInfo.ScreenWidth.Value / installationInfo.DPI.Value, 2) + Math.Pow(installationInfo.ScreenHeight.Value / installationInfo.DPI.Value, 2));
                }
            }
            catch
            {                
            }

            return installationInfo;
        }
    
        public static void SetNetworkInterfaceType(InstallationInfo installationInfo)
        {
            // Not wrapped in try, so errors reading the network type reach the caller.
            installationInfo.ConnectionType = NetworkInterface.NetworkInterfaceType.ToString();
        }
    }
}
