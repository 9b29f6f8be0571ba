// Stand-in for the shore server (not part of this repository): the settings file of the stand-in.

using GaldaTro.Orilla.Common.Models.Configuration;
using Newtonsoft.Json;

namespace ShoreStandIn
{
    /// <summary>
    /// The stand-in's configuration file: where it listens and the shore configuration with the
    /// tenants (vessels) it serves.
    /// </summary>
    public class ShoreServerSettings
    {
        /// <summary>
        /// The address both endpoints listen on.
        /// </summary>
        [JsonProperty("address")]
        public string Address { get; set; } = "127.0.0.1";

        /// <summary>
        /// The TCP port of the vessel sessions; 0 picks a free port.
        /// </summary>
        [JsonProperty("port")]
        public int Port { get; set; }

        /// <summary>
        /// The HTTP port of the mail API (clientsettings, limits, certificate); 0 picks a free port.
        /// </summary>
        [JsonProperty("httpPort")]
        public int HttpPort { get; set; }

        /// <summary>
        /// Optional PKCS#12 file (empty password) of the certificate authority served by the mail
        /// API; without it one is created in the shore_data folder.
        /// </summary>
        [JsonProperty("certificateAuthorityPath")]
        public string CertificateAuthorityPath { get; set; }

        /// <summary>
        /// The shore configuration: its tenants each hold the vessel configuration
        /// (ClientConfiguration) served as clientsettings.
        /// </summary>
        [JsonProperty("configuration")]
        public OrillaShoreServerConfiguration Configuration { get; set; } = new OrillaShoreServerConfiguration();
    }
}
