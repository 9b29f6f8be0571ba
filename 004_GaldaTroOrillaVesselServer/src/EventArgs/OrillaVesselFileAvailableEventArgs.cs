using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Vessel.Server.EventArgs
{
    /// <summary>
    /// Announces a file that became available in a tenant folder.
    /// </summary>
    public class OrillaVesselFileAvailableEventArgs : System.EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OrillaVesselFileAvailableEventArgs"/> class;
        /// only the tenant is kept.
        /// </summary>
        public OrillaVesselFileAvailableEventArgs(string path, VesselFolderType folderType, OrillaFileType fileType, OrillaVesselServerConfigurationTenant tenant)
        {
            Tenant = tenant;
        }

        /// <summary>
        /// The tenant the folder belongs to.
        /// </summary>
        public OrillaVesselServerConfigurationTenant Tenant { get; private set; }
    }
}
