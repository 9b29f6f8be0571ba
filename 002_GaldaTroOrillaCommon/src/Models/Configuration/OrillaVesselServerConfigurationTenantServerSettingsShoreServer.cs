using Newtonsoft.Json;

namespace GaldaTro.Orilla.Common.Models.Configuration
{
    /// <summary>
    /// Where and how often the vessel server opens its session with the shore server.
    /// </summary>
    public class OrillaVesselServerConfigurationTenantServerSettingsShoreServer : EntityBase
    {
        /// <summary>
        /// Host name or IP address of the shore server
        /// </summary>
        [JsonProperty("address")]
        public string Address
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._address;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._address == value) return;
                    this._address = value;
                }
                this.TriggerOnPropertyChanged(nameof(Address), value);
            }
        }

        /// <summary>
        /// Port of the shore server; 0 means no session is opened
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
        /// Seconds between scheduled sessions; 0 opens sessions only on demand
        /// </summary>
        [JsonProperty("intervalSeconds")]
        public uint IntervalSeconds
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._intervalSeconds;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._intervalSeconds == value) return;
                    this._intervalSeconds = value;
                }
                this.TriggerOnPropertyChanged(nameof(IntervalSeconds), value);
            }
        }

        /// <summary>
        /// The session stays open instead of ending when idle
        /// </summary>
        [JsonProperty("keepConnectionAlive")]
        public bool KeepConnectionAlive
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._keepConnectionAlive;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._keepConnectionAlive == value) return;
                    this._keepConnectionAlive = value;
                }
                this.TriggerOnPropertyChanged(nameof(KeepConnectionAlive), value);
            }
        }

        /// <summary>
        /// Number of queued outgoing messages that starts a session; 0 never does
        /// </summary>
        [JsonProperty("autoConnectForOutgoingMessagesThreshold")]
        public uint AutoConnectForOutgoingMessagesThreshold
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._autoConnectForOutgoingMessagesThreshold;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._autoConnectForOutgoingMessagesThreshold == value) return;
                    this._autoConnectForOutgoingMessagesThreshold = value;
                }
                this.TriggerOnPropertyChanged(nameof(AutoConnectForOutgoingMessagesThreshold), value);
            }
        }

        /// <summary>
        /// A queued message of high importance starts a session
        /// </summary>
        [JsonProperty("autoConnectForOutgoingMessagesWithHighImportance")]
        public bool AutoConnectForOutgoingMessagesWithHighImportance
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._autoConnectForOutgoingMessagesWithHighImportance;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._autoConnectForOutgoingMessagesWithHighImportance == value) return;
                    this._autoConnectForOutgoingMessagesWithHighImportance = value;
                }
                this.TriggerOnPropertyChanged(nameof(AutoConnectForOutgoingMessagesWithHighImportance), value);
            }
        }

        /// <summary>
        /// Copies every field from another shore server settings instance through the setters. A
        /// null or other type skips the copy, but OnUpdated is still queued.
        /// </summary>
        public override void Update(EntityBase entity)
        {
            if (entity is OrillaVesselServerConfigurationTenantServerSettingsShoreServer settings)
            {
                lock (this.SyncRoot)
                {
                    this.Address = settings.Address;
                    this.Port = settings.Port;
                    this.IntervalSeconds = settings.IntervalSeconds;
                    this.KeepConnectionAlive = settings.KeepConnectionAlive;
                    this.AutoConnectForOutgoingMessagesThreshold = settings.AutoConnectForOutgoingMessagesThreshold;
                    this.AutoConnectForOutgoingMessagesWithHighImportance = settings.AutoConnectForOutgoingMessagesWithHighImportance;
                }
            }

            base.Update(entity);
        }

        private string _address;
        private uint _port;
        private uint _intervalSeconds;
        private bool _keepConnectionAlive;
        private uint _autoConnectForOutgoingMessagesThreshold;
        private bool _autoConnectForOutgoingMessagesWithHighImportance;
    }
}
