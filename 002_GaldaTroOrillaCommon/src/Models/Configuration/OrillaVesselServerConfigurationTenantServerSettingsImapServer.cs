/*
 * Holds a tenant's IMAP listener settings: port, a numeric security type, an enabled switch and
 * two further flags. Properties read and write under SyncRoot and raise a change event only on a
 * real change. Update copies all five values from another instance of the same type.
 */
using Newtonsoft.Json;
using GaldaTro.Orilla.Common.Helpers;
using System.Xml.Serialization;

namespace GaldaTro.Orilla.Common.Models.Configuration
{
    public class OrillaVesselServerConfigurationTenantServerSettingsImapServer : EntityBase
    {
        [JsonProperty("port")]
        public uint Port
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._port;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    // Equal values return before assignment, so reapplying unchanged settings
                    // through Update raises no events.
                    if (this._port == value) return;
                    this._port = value;
                }
                this.TriggerOnPropertyChanged("Port", value);
            }
        }

        [JsonProperty("securityType")]
        public uint SecurityType
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._securityType;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._securityType == value) return;
                    this._securityType = value;
                }
                this.TriggerOnPropertyChanged("SecurityType", value);
            }
        }

        [JsonProperty("enabled")]
        public bool Enabled
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._enabled;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._enabled == value) return;
                    this._enabled = value;
                }
                this.TriggerOnPropertyChanged("Enabled", value);
            }
        }

        private bool _logmessageactions = false;

        [JsonProperty("logMessageActions")]
        public bool LogMessageActions
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._logmessageactions;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._logmessageactions == value) return;
                    this._logmessageactions = value;
                }
                this.TriggerOnPropertyChanged("LogMessageActions", value);
            }
        }

        /// <summary>
        /// These initializers act as defaults when deserialized data omits a property, because
        /// Newtonsoft.Json leaves unlisted members at their constructed values. 143 is the standard
        /// IMAP port.
        /// </summary>
        private uint _port = 143;
        private uint _securityType = 1;
        private bool _enabled = true;

        private bool _indexOrphanedImapMessages = false;

        [JsonProperty("indexOrphanedImapMessages")]
        public bool IndexOrphanedImapMessages
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._indexOrphanedImapMessages;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._indexOrphanedImapMessages == value) return;
                    this._indexOrphanedImapMessages = value;
                }
                this.TriggerOnPropertyChanged("IndexOrphanedImapMessages", value);
            }
        }

        /// <summary>
        /// Only an instance of this type or a subclass is copied; anything else leaves the values
        /// alone, though the base still queues OnUpdated.
        /// </summary>
        public override void Update(EntityBase entity)
        {
            var settings = entity as OrillaVesselServerConfigurationTenantServerSettingsImapServer;
            if (settings != null)
            {
                // The setters' own locks re-enter this one, so readers on other threads see the
                // five assignments as one step, while each changed property still raises its
                // event.
                lock (SyncRoot)
                {
                    this.Port = settings.Port;
                    this.SecurityType = settings.SecurityType;
                    this.Enabled = settings.Enabled;
                    this.LogMessageActions = settings.LogMessageActions;
                    this.IndexOrphanedImapMessages = settings.IndexOrphanedImapMessages;
                }
            }

            base.Update(entity);
        }
    }
}
