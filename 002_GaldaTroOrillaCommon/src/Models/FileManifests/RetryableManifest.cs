using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Common.Models.FileManifests
{
    /// <summary>
    /// A <see cref="FileManifestBase"/> that can be used for different manifests that are actually <b><c>not</c></b> stored as files.
    /// </summary>
    public class RetryableManifest : FileManifestBase, IRetryableFileManifest
    {
        public int FailureCount { get; set; }

        public long Created { get; set; }

        public long NextRetry { get; set; }

        public OrillaVesselServerConfigurationTenantServerSettingsSettings Settings { get; set; }

        public RetryableManifest()
        {
            this.ManifestType = "Don't save";
        }
    }
}
