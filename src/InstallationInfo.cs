/*
 * A plain property bag describing an installation, grouping host app and installation identifiers,
 * control version, test flag, device, OS, culture, network and screen details. Every property has
 * a public setter. The nullable members (IsTest, screen width and height, DPI, diagonal) can stay
 * unset, which is distinguishable from a real value.
 */
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;
using System.Windows;

namespace TelvoVan
{
    class InstallationInfo
    {
        public string HostAppId { get; set; }
        public string InstallationId { get; set; }
        public string ControlVersion { get; set; }
        public bool? IsTest { get; set; }
        public string DeviceManufacturer { get; set; }
        public string DeviceName { get; set; }
        public string DeviceFirmwareVersion { get; set; }
        public string DeviceHardwareVersion { get; set; }
        public string OSPlatform { get; set; }
        public string OSVersion { get; set; }
        public string DevPlatform { get; set; }
        public string DeviceId { get; set; }
        public string UserId { get; set; }
        public string Culture { get; set; }
        public string UICulture { get; set; }
        public string MobileOperator { get; set; }
        public string ConnectionType { get; set; }
        /// <summary>
        /// Unlike the screen metrics around it, this is not nullable, so an unset scale factor
        /// reads as 0 rather than null.
        /// </summary>
        public int ScaleFactor { get; set; }
        public int? ScreenWidth { get; set; }
        public int? ScreenHeight { get; set; }
        public double? DPI { get; set; }
        public double? ScreenDiagonal { get; set; }
    }
}
