/*
 * Settable record of an installation Guid, an optional clicked ad id and type, and a nullable
 * reporting flag.
 */
using System;

namespace TelvoVan.Models
{
    public class ControlSettings
    {
        public Guid InstallationId { get; set; }
        public Int32? ClickedAdId { get; set; }
        public String ClickedAdType { get; set; }
        public Boolean? IsInstallationReported { get; set; }
    }
}
