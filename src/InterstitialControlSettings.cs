/*
 * Settings record holding an installation id, nullable click and reporting values, view mode, ad
 * size and control version.
 */
using System;

namespace TelvoVan
{
    class InterstitialControlSettings
    {
        public Guid InstallationId { get; set; }
        public int? ClickedAdId { get; set; }
        public string ViewMode { get; set; }
        public string AdSize { get; set; }
        public bool? IsInstallationReported { get; set; }
        public string ControlVersion { get; set; }
    }
}
