/*
 * Holds the shore server's connection settings: base URL, credentials, a mail check flag and a
 * control port. Every property reads and writes under SyncRoot, and a setter raises a change event
 * only when the value actually changes, after releasing the lock. Update accepts another instance
 * only when it has a usable absolute base URL, a username and at least one password. It then
 * copies the fields, clamps the interval and derives Url; Password chooses between the plain and
 * the encrypted value.
 */
using Newtonsoft.Json;
using GaldaTro.Orilla.Common.Helpers;
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace GaldaTro.Orilla.Common.Models.Configuration
{
    public class OrillaShoreServerConfigurationSettings : IntervalEntityBase
    {
        /// <summary>
        /// Default used when serialized data has no serviceControlPort entry.
        /// </summary>
        private ushort _serviceControlPort = 41336;

        /// <summary>
        /// Creates a new instance of the settings with default values.
        /// </summary>
        public OrillaShoreServerConfigurationSettings()
        {
            // IntervalSeconds comes from IntervalEntityBase; 120 is the starting value before any
            // Update, which later enforces a floor of 60.
            this.IntervalSeconds = 120;
            // Writes the field directly, bypassing the setter, so construction raises no change
            // event.
            this._newMailCheckEnabled = true;
        }

        private bool _newMailCheckEnabled;

        [JsonProperty("base_url")]
        public string BaseUrl
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._baseUrl;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    // Strings compare by value, so assigning the same text again raises no event.
                    if (this._baseUrl == value) return;
                    this._baseUrl = value;
                }
                // The event is raised outside the lock, so handlers do not run while other threads
                // wait on SyncRoot.
                this.TriggerOnPropertyChanged("BaseUrl", value);
            }
        }

        [JsonProperty("newMailCheckEnabled")]
        public bool NewMailCheckEnabled
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._newMailCheckEnabled;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._newMailCheckEnabled == value) return;
                    this._newMailCheckEnabled = value;
                }
                this.TriggerOnPropertyChanged("NewMailCheckEnabled", value);
            }
        }

        /// <summary>
        /// Url is not serialized; Update recomputes it from BaseUrl.
        /// </summary>
        [JsonIgnore]
        public string Url
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._url;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._url == value) return;
                    this._url = value;
                }
                this.TriggerOnPropertyChanged("Url", value);
            }
        }

        [JsonProperty("username")]
        public string Username
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._username;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._username == value) return;
                    this._username = value;
                }
                this.TriggerOnPropertyChanged("Username", value);
            }
        }

        [JsonProperty("encryptedPassword")]
        public string EncryptedPassword
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._encryptedPassword;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._encryptedPassword == value) return;
                    this._encryptedPassword = value;
                }
                this.TriggerOnPropertyChanged("EncryptedPassword", value);
            }
        }

        [JsonProperty("unencryptedPassword")]
        public string UnencryptedPassword
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._unencryptedPassword;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._unencryptedPassword == value) return;
                    this._unencryptedPassword = value;
                }
                this.TriggerOnPropertyChanged("UnencryptedPassword", value);
            }
        }

        [JsonProperty("serviceControlPort")]
        public ushort ServiceControlPort
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._serviceControlPort;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._serviceControlPort == value) return;
                    this._serviceControlPort = value;
                }
                this.TriggerOnPropertyChanged("ServiceControlPort", value);
            }
        }

        /// <summary>
        /// Fields are copied only from a complete source; an incomplete or mismatched entity
        /// changes nothing here, yet base.Update still queues OnUpdated.
        /// </summary>
        public override void Update(EntityBase entity)
        {
            var settings = entity as OrillaShoreServerConfigurationSettings;
            if (settings != null)
            {
                // Monitor locks are re-entrant, so the setters' own locks do not block here, but
                // their change events fire while this lock is still held.
                lock (SyncRoot)
                {
                    Uri uri;
                    if (!string.IsNullOrWhiteSpace(settings.BaseUrl) && Uri.TryCreate(settings.BaseUrl, UriKind.Absolute, out uri) && !string.IsNullOrWhiteSpace(settings.Username) &&
                        (!string.IsNullOrWhiteSpace(settings.EncryptedPassword) || !string.IsNullOrWhiteSpace(settings.UnencryptedPassword)))
                    {
                        this.Username = settings.Username;
                        this.EncryptedPassword = settings.EncryptedPassword;
                        this.UnencryptedPassword = settings.UnencryptedPassword;
                        // Enforces a floor of 60 seconds: an incoming 30 becomes 60, while 300
                        // stays 300.
                        this.IntervalSeconds = Math.Max(60, settings.IntervalSeconds);
                        this.ServiceControlPort = settings.ServiceControlPort;
                        this.BaseUrl = settings.BaseUrl;

                        if (string.IsNullOrWhiteSpace(this.BaseUrl))
                        {
                            this.BaseUrl = "https://203.0.113.5:41337/orillamail/";
                        }

                        this.NewMailCheckEnabled = settings.NewMailCheckEnabled;
                        // Derived last so it reflects the BaseUrl just set, with "shore/settings"
                        // as the endpoint path.
                        this.Url = OrillaConfigurationUrlHelper.GetEndPointUrl("shore/settings", this.BaseUrl);
                    }
                }
            }

            base.Update(entity);
        }

        private string _baseUrl;
        private string _url;
        private string _username;
        private string _encryptedPassword;
        private string _unencryptedPassword;

        /// <summary>
        /// Excluded from XML, JSON and data contract serialization, so only the two stored password
        /// fields persist.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        [IgnoreDataMember]
        public string Password
        {
            // A non-blank plain password takes precedence. Otherwise a blank encrypted password
            // yields null, and a present one is passed with the username to the decryption helper.
            get
            {
                if (!string.IsNullOrWhiteSpace(this.UnencryptedPassword))
                {
                    return this.UnencryptedPassword;
                }

                if (string.IsNullOrWhiteSpace(this.EncryptedPassword))
                {
                    return null;
                }

                return OrillaSecurityHelper.Decrypt(this.EncryptedPassword, this._username);
            }
        }
    }
}
