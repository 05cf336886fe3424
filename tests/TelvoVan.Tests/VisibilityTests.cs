/*
 * Adds three text banners in turn via Phone.AddBanner, sharing one loaded list and one errors
 * list: one at opacity 0.9 and one with hit testing off must each raise AdLoadingError, and a
 * plain one must load with no error or AdCovered.
 */
using System.Windows;
using TelvoVan.Models;
using Xunit;

namespace TelvoVan.Tests
{
    /// <summary>
    /// The banner's visibility check.
    /// </summary>
    public class VisibilityTests
    {
        [Fact]
        public void HiddenBannersReportAnErrorAndInTestModeWhyOnceAndAnUncoveredBannerIsNotCovered()
        {
            var errors = new List<string>();
            var loaded = new List<TextAdInfo>();
            // LastMessage is cleared before each hidden banner so any message seen afterwards
            // belongs to that banner.
            MessageBox.LastMessage = null;
            var transparent = Phone.AddBanner("text-banner", loaded, banner =>
            {
                banner.IsTest = true;
                banner.Opacity = 0.9;
                banner.AdLoadingError += (sender, e) => errors.Add(e.Error.Message);
            });
            Phone.WaitFor(() => errors.Count == 1, "the transparent banner's error");
            Assert.Equal("Ad control is hidden by other control", errors[0]);
            Assert.Contains("transparent", MessageBox.LastMessage);
            Phone.Run(() => Phone.LayoutRoot.Children.Remove(transparent));

            MessageBox.LastMessage = null;
            var collapsed = Phone.AddBanner("text-banner", loaded, banner =>
            {
                banner.IsTest = true;
                banner.IsHitTestVisible = false;
                banner.AdLoadingError += (sender, e) => errors.Add(e.Error.Message);
            });
            Phone.WaitFor(() => errors.Count == 2, "the collapsed banner's error");
            Assert.Equal("Ad control is hidden by other control", errors[1]);
            // The second banner is also in test mode yet leaves LastMessage null, so the
            // explanation is shown only once.
            Assert.Null(MessageBox.LastMessage);
            Phone.Run(() => Phone.LayoutRoot.Children.Remove(collapsed));

            var covered = 0;
            var visible = Phone.AddBanner("text-banner", loaded, banner => banner.AdCovered += (sender, e) => covered++);
            // The wait is for three entries because loaded is the list passed for all three
            // banners.
            Phone.WaitFor(() => loaded.Count == 3, "the visible banner's ad");
            Phone.Run(() => Phone.LayoutRoot.Children.Remove(visible));
            Assert.Equal(0, covered);
            // Still two errors, so the visible banner raised none.
            Assert.Equal(2, errors.Count);
        }
    }
}
