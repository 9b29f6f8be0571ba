using Newtonsoft.Json;

namespace GaldaTro.Orilla.Common.Models.Configuration
{
    /// <summary>
    /// Settings for the tenant's POP3 listener. The defaults are port 110, STLS offered (security
    /// type 1), enabled and not soft disabled.
    /// </summary>
    public class OrillaVesselServerConfigurationTenantServerSettingsPop3Server : EntityBase
    {
        /// <summary>
        /// Listening port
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
        /// Transport security, a value of Enums.SecurityType (2 starts TLS at once)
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
        /// Soft disabled: mail clients are refused, only the mailbox's InternalPassword is accepted
        /// </summary>
        [JsonProperty("softDisabled")]
        public bool SoftDisabled
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._softDisabled;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._softDisabled == value) return;
                    this._softDisabled = value;
                }
                this.TriggerOnPropertyChanged(nameof(SoftDisabled), value);
            }
        }

        /// <summary>
        /// Copies every field from another POP3 settings instance through the setters. A null or
        /// other type skips the copy, but OnUpdated is still queued.
        /// </summary>
        public override void Update(EntityBase entity)
        {
            if (entity is OrillaVesselServerConfigurationTenantServerSettingsPop3Server settings)
            {
                lock (this.SyncRoot)
                {
                    this.Port = settings.Port;
                    this.SecurityType = settings.SecurityType;
                    this.Enabled = settings.Enabled;
                    this.SoftDisabled = settings.SoftDisabled;
                }
            }

            base.Update(entity);
        }

        private uint _port = 110;
        private uint _securityType = 1;
        private bool _enabled = true;
        private bool _softDisabled;
    }
}
