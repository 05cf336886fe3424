/*
 * Describes the host app, device, operating system, locale, network and screen for network
 * requests. InterstitialAd copies TelvoVanClient.InstallationInfo into each network manager it
 * creates. Nullable fields such as IsTest, ScreenWidth, ScreenHeight, DPI and ScreenDiagonal can
 * stay unset, while ScaleFactor is a plain int that reads 0 when never assigned.
 */
namespace TelvoVan
{
    public sealed class InterstitialInstallationInfo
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
        public int ScaleFactor { get; set; }
        public int? ScreenWidth { get; set; }
        public int? ScreenHeight { get; set; }
        public double? DPI { get; set; }
        public double? ScreenDiagonal { get; set; }
    }
}
