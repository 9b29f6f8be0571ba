/*
 * Holds a tenant's web server settings: an HTTP port, a FastCGI port and an enabled switch. Each
 * is read and written under SyncRoot, with a change event raised only on a real change. Update
 * copies all three from another instance.
 */
using Newtonsoft.Json;
using GaldaTro.Orilla.Common.Helpers;
using System.Xml.Serialization;

namespace GaldaTro.Orilla.Common.Models.Configuration
{
    public class OrillaVesselServerConfigurationTenantServerSettingsWebServer : EntityBase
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
                    if (this._port == value) return;
                    this._port = value;
                }
                this.TriggerOnPropertyChanged("Port", value);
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

        [JsonProperty("fastcgiport")]
        public uint FastCgiPort
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._fastCgiPort;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._fastCgiPort == value) return;
                    this._fastCgiPort = value;
                }
                // nameof yields "FastCgiPort", matching the other setters, which name the event
                // after the property.
                this.TriggerOnPropertyChanged(nameof(FastCgiPort), value);
            }
        }

        /// <summary>
        /// These defaults apply to new instances and to deserialized data that omits a value; a
        /// payload with only "enabled" keeps ports 8017 and 8018.
        /// </summary>
        private uint _port = 8017;
        private bool _enabled = true;
        private uint _fastCgiPort = 8018;

        public override void Update(EntityBase entity)
        {
            var settings = entity as OrillaVesselServerConfigurationTenantServerSettingsWebServer;
            if (settings != null)
            {
                // Re-entrant locking lets the setters run inside this lock, so readers on other
                // threads see either all old or all new values.
                lock (SyncRoot)
                {
                    this.Port = settings.Port;
                    this.Enabled = settings.Enabled;
                    this.FastCgiPort = settings.FastCgiPort;
                }
            }

            base.Update(entity);
        }
    }
}
