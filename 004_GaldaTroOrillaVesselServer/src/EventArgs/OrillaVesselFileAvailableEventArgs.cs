using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Vessel.Server.EventArgs
{
    /// <summary>
    /// Announces a file that became available in a tenant folder, with the folder and file kind it
    /// was classified as.
    /// </summary>
    public class OrillaVesselFileAvailableEventArgs : System.EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OrillaVesselFileAvailableEventArgs"/> class.
        /// </summary>
        public OrillaVesselFileAvailableEventArgs(string path, VesselFolderType folderType, OrillaFileType fileType, OrillaVesselServerConfigurationTenant tenant)
        {
            Path = path;
            FolderType = folderType;
            FileType = fileType;
            Tenant = tenant;
        }

        /// <summary>
        /// The full path of the file.
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// The kind of folder the file is in.
        /// </summary>
        public VesselFolderType FolderType { get; private set; }

        /// <summary>
        /// The kind of file.
        /// </summary>
        public OrillaFileType FileType { get; private set; }

        /// <summary>
        /// The tenant the folder belongs to.
        /// </summary>
        public OrillaVesselServerConfigurationTenant Tenant { get; private set; }
    }
}
