/*
 * Opens a store product page, a web URI or the phone dialer. All three share one timestamp, so any
 * request within one second of the last handled one is dropped, whatever its kind. Exceptions are
 * swallowed. The two launcher methods are async void, so callers cannot await them or see whether
 * the launch succeeded.
 */
using Microsoft.Phone.Tasks;
using System;

namespace TelvoVan.Models
{
    static class ActionManager
    {
        /// <summary>
        /// Starting at MinValue lets the very first request through.
        /// </summary>
        static DateTime lastClickHandled = DateTime.MinValue;

        public static async void DisplayStore(string marketplaceAppId)
        {
            // A request handled at time t blocks every call up to and including t plus one second.
            if (DateTime.Now <= lastClickHandled.AddSeconds(1))
                return;

            try
            {
                // The time is stamped before launching, so the one-second block applies even if
                // the launch then fails.
                lastClickHandled = DateTime.Now;
                Uri marketplace = new Uri(string.Format("ms-windows-store:PDP?PFN={0}", marketplaceAppId));
                await Windows.System.Launcher.LaunchUriAsync(marketplace);
            }
            catch
            {
            }
        }

        public async static void DisplayWebPage(Uri webURI)
        {
            if (DateTime.Now <= lastClickHandled.AddSeconds(1))
                return;

            try
            {
                lastClickHandled = DateTime.Now;
                await Windows.System.Launcher.LaunchUriAsync(webURI);
            }
            catch
            {
            }
        }

        public static void DisplayPhone(String phoneNumber)
        {
            if (DateTime.Now <= lastClickHandled.AddSeconds(1))
                return;

            try
            {
                lastClickHandled = DateTime.Now;
                var phoneCallTask = new PhoneCallTask();
                phoneCallTask.PhoneNumber = phoneNumber;
                phoneCallTask.Show();
            }
            catch
            {
            }
        }
    }
}
