/*
 * Starts installation tracking for an app id. It builds a NetworkManager, reads stored
 * ControlSettings, attaches installation info built from the stored installation id, and reports
 * the installation only when the stored flag has never been set. State is Running during
 * StartTracking and DoneReporting when it returns, whether or not a report was sent. The
 * completion handler marks the installation as reported in the saved settings and sets
 * DoneReporting again. controlSettings is the static field shared by StartTracking and that
 * handler.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using TelvoVan;

namespace TelvoVan
{
    using TelvoVan.Banners.Core;
    using TelvoVan.Models;

    public static class TelvoVanTrackingSDK
    {
        /// <summary>
        /// Version of this control.
        /// </summary>
        private const string ControlVersion = "9.0.0.4";

        /// <summary>
        /// Control settings
        /// </summary>
        private static ControlSettings controlSettings;

        /// <summary>
        /// SDK State
        /// </summary>
        private static TelvoVanTrackingState state = TelvoVanTrackingState.Idle;

        /// <summary>
        /// Gets or sets state
        /// </summary>
        internal static TelvoVanTrackingState State
        {
            get
            {
                return state;
            }

            set
            {
                state = value;
            }
        }

        public static void StartTracking(String appId)
        {
            State = TelvoVanTrackingState.Running;

            //Initialize network manager
            NetworkManager networkManager = new NetworkManager(TelvoVanTrackingSDK.ControlVersion);
            networkManager.InstallationLogCompleted += networkManager_InstallationLogCompleted;
            networkManager.AppId = appId;

            //Get installation id
            controlSettings = SettingsManager.GetSettings();

            // ToString("N") formats the Guid as 32 hex digits with no hyphens.
            networkManager.InstallationId = controlSettings.InstallationId.ToString("N");
            InstallationInfo installationInfo = SettingsManager.GetInstallationInfo(appId, networkManager.InstallationId, "XAML", ControlVersion);
            networkManager.InstallationInfo = installationInfo;

            // Null means the installation was never reported; the completion handler stores true,
            // so later starts skip the report.
            if (controlSettings.IsInstallationReported == null)
            {
                networkManager.ReportInstallation();
            }

            // Set as soon as the report is requested, not when it completes.
            State = TelvoVanTrackingState.DoneReporting;
        }

        private static void networkManager_InstallationLogCompleted(object sender, object e)
        {
            // If saving throws, the error is swallowed and the stored flag stays as it was, so a
            // later start reports again.
            try
            {
                // Update local flag and control settings
                controlSettings.IsInstallationReported = true;
                SettingsManager.SaveSettings(controlSettings);
            }
            catch { }

            State = TelvoVanTrackingState.DoneReporting;
        }
    }
}
