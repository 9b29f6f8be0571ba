using System.Xml.Serialization;
using Newtonsoft.Json;

namespace GaldaTro.Orilla.Common.Models.Configuration
{
    /// <summary>
    /// Server settings of a vessel tenant: mail API access, the shore server and the vessel's own
    /// listeners. Each section is created by the constructor and merged in place by Update.
    /// </summary>
    public class OrillaVesselServerConfigurationTenantServerSettings : EntityBase
    {
        private OrillaVesselServerConfigurationTenantServerSettingsSettings _settings;
        private OrillaVesselServerConfigurationTenantServerSettingsShoreServer _shoreServer;
        private OrillaVesselServerConfigurationTenantServerSettingsVesselServer _vesselServer;

        /// <summary>
        /// Creates settings without an owner; the tray service's data contract serializer needs it.
        /// </summary>
        public OrillaVesselServerConfigurationTenantServerSettings() : this(null)
        {
        }

        /// <summary>
        /// Creates the settings of a tenant with every section at its defaults.
        /// </summary>
        /// <param name="owner">The tenant these settings belong to (null when created on their own)</param>
        public OrillaVesselServerConfigurationTenantServerSettings(OrillaVesselServerConfigurationTenant owner)
        {
            this.Owner = owner;
            this._settings = new OrillaVesselServerConfigurationTenantServerSettingsSettings();
            this._shoreServer = new OrillaVesselServerConfigurationTenantServerSettingsShoreServer();
            this._vesselServer = new OrillaVesselServerConfigurationTenantServerSettingsVesselServer();
        }

        /// <summary>
        /// The tenant these settings belong to; not serialized.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public OrillaVesselServerConfigurationTenant Owner { get; private set; }

        /// <summary>
        /// Mail API access and the configuration download interval
        /// </summary>
        [JsonProperty("settings")]
        public OrillaVesselServerConfigurationTenantServerSettingsSettings Settings
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._settings;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (ReferenceEquals(this._settings, value)) return;
                    this._settings = value;
                }
                this.TriggerOnPropertyChanged(nameof(Settings), value);
            }
        }

        /// <summary>
        /// The shore server the vessel exchanges mail with
        /// </summary>
        [JsonProperty("shoreServer")]
        public OrillaVesselServerConfigurationTenantServerSettingsShoreServer ShoreServer
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._shoreServer;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (ReferenceEquals(this._shoreServer, value)) return;
                    this._shoreServer = value;
                }
                this.TriggerOnPropertyChanged(nameof(ShoreServer), value);
            }
        }

        /// <summary>
        /// The vessel server's own listeners and terminal profiles
        /// </summary>
        [JsonProperty("vesselServer")]
        public OrillaVesselServerConfigurationTenantServerSettingsVesselServer VesselServer
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._vesselServer;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (ReferenceEquals(this._vesselServer, value)) return;
                    this._vesselServer = value;
                }
                this.TriggerOnPropertyChanged(nameof(VesselServer), value);
            }
        }

        /// <summary>
        /// Each section merges into its own instance, so listeners held on a section keep working.
        /// The owner is kept.
        /// </summary>
        public override void Update(EntityBase entity)
        {
            if (entity is OrillaVesselServerConfigurationTenantServerSettings settings)
            {
                this.Settings.Update(settings.Settings);
                this.ShoreServer.Update(settings.ShoreServer);
                this.VesselServer.Update(settings.VesselServer);
            }

            base.Update(entity);
        }
    }
}
