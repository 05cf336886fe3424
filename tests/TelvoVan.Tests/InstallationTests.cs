/*
 * Tests that the installation is reported once. Initialize posts it to /ServeInt/LogInstallation,
 * and StartTracking sends it as a GET to /Serve2/LogInstallation with the tracked app as
 * hostAppId. Both end by saving IsInstallationReported as true, which stops later reports until
 * Phone.RemoveSettings clears it.
 */
using TelvoVan.Models;
using Xunit;

namespace TelvoVan.Tests
{
    /// <summary>
    /// The installation is reported once, by Initialize and by StartTracking.
    /// </summary>
    public class InstallationTests
    {
        [Fact]
        public void InitializeReportsTheInstallationOnceAndALaterStartDoesNot()
        {
            Phone.RemoveSettings();
            var mark = Phone.RequestCount;

            Phone.Run(() => TelvoVanClient.Initialize("init-app-key"));

            var report = Phone.WaitForRequest(mark, "POST /ServeInt/LogInstallation");
            var installationId = TelvoVanClient.InstallationInfo.InstallationId;
            Assert.Contains("appKey=init-app-key installationId=" + installationId, report);
            Assert.Equal("Stand-in phone", TelvoVanClient.InstallationInfo.DeviceName);
            Assert.Equal(1280, TelvoVanClient.InstallationInfo.ScreenHeight);
            // The saved flag is awaited because it is written after the request is sent.
            Phone.WaitFor(() => Phone.SavedSettings().Contains("<IsInstallationReported>true</IsInstallationReported>"), "the saved report");

            mark = Phone.RequestCount;
            Phone.Run(() => TelvoVanClient.Initialize("init-app-key"));
            // A short pause gives a second report time to show up before the assert that none was
            // made.
            Thread.Sleep(500);
            Assert.DoesNotContain(Phone.RequestsAfter(mark), line => line.Contains("LogInstallation"));
            Assert.Equal(installationId, TelvoVanClient.InstallationInfo.InstallationId);
            // The settings store the id as a Guid; the "N" format (32 hex digits, no hyphens) is
            // the form InstallationInfo carries.
            Assert.Equal(installationId, SettingsManager.GetSettings().InstallationId.ToString("N"));
        }

        [Fact]
        public void StartTrackingReportsTheInstallationWithItsAppAndIsDone()
        {
            Phone.RemoveSettings();
            var mark = Phone.RequestCount;
            Assert.Equal(TelvoVanTrackingState.Idle, TelvoVanTrackingSDK.State);

            Phone.Run(() => TelvoVanTrackingSDK.StartTracking("tracked-app"));

            // The state is already DoneReporting when StartTracking returns, even before the
            // request is seen by the server.
            Assert.Equal(TelvoVanTrackingState.DoneReporting, TelvoVanTrackingSDK.State);
            Assert.Contains("hostAppId=tracked-app", Phone.WaitForRequest(mark, "GET /Serve2/LogInstallation"));
            Phone.WaitFor(() => Phone.SavedSettings().Contains("<IsInstallationReported>true</IsInstallationReported>"), "the saved report");
        }
    }
}
