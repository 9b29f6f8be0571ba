using Newtonsoft.Json;

namespace GaldaTro.Orilla.Common.Models.Configuration
{
    /// <summary>
    /// Settings for the tenant's SMTP listener (mail submission by the crew's mail clients). The
    /// defaults are port 25, STARTTLS offered (security type 1) and enabled.
    /// </summary>
    public class OrillaVesselServerConfigurationTenantServerSettingsSmtpServer : EntityBase
    {
        /// <summary>
        /// Listening port; 0 means no listener
        /// </summary>
        [JsonProperty("port")]
        public uint Port
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._port;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._port == value) return;
                    this._port = value;
                }
                this.TriggerOnPropertyChanged(nameof(Port), value);
            }
        }

        /// <summary>
        /// Transport security, a value of Enums.SecurityType
        /// </summary>
        [JsonProperty("securityType")]
        public uint SecurityType
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._securityType;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._securityType == value) return;
                    this._securityType = value;
                }
                this.TriggerOnPropertyChanged(nameof(SecurityType), value);
            }
        }

        /// <summary>
        /// The listener runs only when enabled
        /// </summary>
        [JsonProperty("enabled")]
        public bool Enabled
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._enabled;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._enabled == value) return;
                    this._enabled = value;
                }
                this.TriggerOnPropertyChanged(nameof(Enabled), value);
            }
        }

        /// <summary>
        /// Copies every field from another SMTP settings instance through the setters. A null or
        /// other type skips the copy, but OnUpdated is still queued.
        /// </summary>
        public override void Update(EntityBase entity)
        {
            if (entity is OrillaVesselServerConfigurationTenantServerSettingsSmtpServer settings)
            {
                lock (this.SyncRoot)
                {
                    this.Port = settings.Port;
                    this.SecurityType = settings.SecurityType;
                    this.Enabled = settings.Enabled;
                }
            }

            base.Update(entity);
        }

        private uint _port = 25;
        private uint _securityType = 1;
        private bool _enabled = true;
    }
}
