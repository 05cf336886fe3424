using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using TelvoVan;

namespace TelvoVan
{
    using TelvoVan.Models;
    using TelvoVan.Banners.Core;

    /// <summary>
    /// Static class for initializing the TelvoVan SDK.
    /// </summary>
    public static class TelvoVanClient
    {
        /// <summary>
        /// Version of this control.
        /// </summary>
        internal const string ControlVersion = "9.0.0.4";
        
        /// <summary>
        /// Development platform.
        /// </summary>
        private const string DevPlatform = "XAML";

        /// <summary>
        /// Control manager's interstitial installation info property.
        /// </summary>
        internal static InterstitialInstallationInfo InstallationInfo { get; private set; }

        /// <summary>
        /// Control settings
        /// </summary>
        private static ControlSettings controlSettings;

        /// <summary>
        /// Is Initialized flag
        /// </summary>
        internal static bool IsInitialized = false;

        /// <summary>
        /// Is Interstitial Showing
        /// </summary>
        internal static bool IsInterstitialShowing = false;

        /// <summary>
        /// Initializes the ad client with the provided TelvoVan application key.
        /// </summary>
        /// <param name="appKey">Application key</param>
        public static void Initialize(string appKey)
        {
            // The flag is set before reporting so that InterstitialAd constructors and ShowAd stop
            // throwing even if reporting below fails.
            IsInitialized = true;
            ReportInstallation(appKey);
        }

        /// <summary>
        /// Report installation if needed
        /// </summary>
        /// <param name="appKey">TelvoVan app key</param>
        private static void ReportInstallation(string appKey)
        {
            //Initialize network manager
            var networkManager = new InterstitialNetworkManager(TelvoVanClient.ControlVersion);
            // The handler is attached before ReportInstallation runs so a completion raised during
            // the call is not missed.
            networkManager.InstallationLogCompleted += networkManager_InstallationLogCompleted;

            controlSettings = SettingsManager.GetSettings();
            
            // InstallationInfo is built on every start, reported or not, because InterstitialAd
            // copies it into its own network manager.
            InstallationInfo = InterstitialSettingsManager.GetInstallationInfo(
                appKey, 
                controlSettings.InstallationId.ToString("N"), 
                TelvoVanClient.DevPlatform,
                TelvoVanClient.ControlVersion);

            networkManager.InstallationInfo = InstallationInfo;

            //Report if we need to
            if (controlSettings.IsInstallationReported == null)
            {
                // A null flag means the installation was never confirmed; once the completion
                // handler saves true, later starts skip the report.
                networkManager.ReportInstallation();
            }
        }

        /// <summary>
        /// Updates a flag on successful installation reporting
        /// </summary>
        private static void networkManager_InstallationLogCompleted(object sender, object e)
        {
            // Errors while saving are swallowed; the flag then stays unsaved and the installation
            // is reported again on the next start.
            try
            {
                controlSettings.IsInstallationReported = true;
                SettingsManager.SaveSettings(controlSettings);
            }
            catch
            {
            }
        }
    }
}
