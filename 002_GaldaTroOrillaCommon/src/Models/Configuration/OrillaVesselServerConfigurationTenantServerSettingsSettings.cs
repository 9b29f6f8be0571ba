using System.Runtime.Serialization;
using System.Xml.Serialization;
using Newtonsoft.Json;
using GaldaTro.Orilla.Common.Helpers;

namespace GaldaTro.Orilla.Common.Models.Configuration
{
    /// <summary>
    /// Access to the mail API for a vessel tenant: base URL, credentials and the interval of the
    /// configuration download (IntervalSeconds of the base class).
    /// </summary>
    public class OrillaVesselServerConfigurationTenantServerSettingsSettings : IntervalEntityBase
    {
        /// <summary>
        /// Base URL of the mail API (clientsettings, limits, certificate)
        /// </summary>
        [JsonProperty("baseUrl")]
        public string BaseUrl
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._baseUrl;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._baseUrl == value) return;
                    this._baseUrl = value;
                }
                this.TriggerOnPropertyChanged(nameof(BaseUrl), value);
            }
        }

        /// <summary>
        /// User name for the mail API and the shore session
        /// </summary>
        [JsonProperty("username")]
        public string Username
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._username;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._username == value) return;
                    this._username = value;
                }
                this.TriggerOnPropertyChanged(nameof(Username), value);
            }
        }

        /// <summary>
        /// The password, encrypted with Username (see OrillaSecurityHelper)
        /// </summary>
        [JsonProperty("encryptedPassword")]
        public string EncryptedPassword
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._encryptedPassword;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._encryptedPassword == value) return;
                    this._encryptedPassword = value;
                }
                this.TriggerOnPropertyChanged(nameof(EncryptedPassword), value);
            }
        }

        /// <summary>
        /// Hash of the certificate authority certificate the mail API currently hands out
        /// </summary>
        [JsonProperty("certAuthorityPkfHash")]
        public string CertAuthorityPkfHash
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._certAuthorityPkfHash;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._certAuthorityPkfHash == value) return;
                    this._certAuthorityPkfHash = value;
                }
                this.TriggerOnPropertyChanged(nameof(CertAuthorityPkfHash), value);
            }
        }

        /// <summary>
        /// Hash of the certificate authority certificate that was last downloaded; local state, not taken over by Update
        /// </summary>
        [JsonProperty("loadedCertAuthorityPkfHash")]
        public string LoadedCertAuthorityPkfHash
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._loadedCertAuthorityPkfHash;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._loadedCertAuthorityPkfHash == value) return;
                    this._loadedCertAuthorityPkfHash = value;
                }
                this.TriggerOnPropertyChanged(nameof(LoadedCertAuthorityPkfHash), value);
            }
        }

        /// <summary>
        /// Not serialized; decrypted from EncryptedPassword with the current username on every
        /// access. Null when no password is stored. Setting it stores the value encrypted with the
        /// current username, so the username must be set first; a null value or a missing username
        /// leaves the stored password unchanged.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        [IgnoreDataMember]
        public string Password
        {
            get
            {
                var encryptedPassword = this.EncryptedPassword;

                if (string.IsNullOrEmpty(encryptedPassword))
                {
                    return null;
                }

                return OrillaSecurityHelper.Decrypt(encryptedPassword, this.Username);
            }
            set
            {
                var username = this.Username;

                if (value == null || username == null)
                {
                    return;
                }

                this.EncryptedPassword = OrillaSecurityHelper.Encrypt(value, username);
            }
        }

        /// <summary>
        /// Copies the interval, a non-blank BaseUrl and the certificate hash. Username and
        /// EncryptedPassword are copied together, and only when the incoming record has both, so a
        /// record without credentials keeps the stored ones. A null or other type skips the copy,
        /// but OnUpdated is still queued.
        /// </summary>
        public override void Update(EntityBase entity)
        {
            if (entity is OrillaVesselServerConfigurationTenantServerSettingsSettings settings)
            {
                lock (this.SyncRoot)
                {
                    if (!string.IsNullOrWhiteSpace(settings.Username) && !string.IsNullOrWhiteSpace(settings.EncryptedPassword))
                    {
                        // Username first, so Password decrypts with the matching username.
                        this.Username = settings.Username;
                        this.EncryptedPassword = settings.EncryptedPassword;
                    }

                    if (!string.IsNullOrWhiteSpace(settings.BaseUrl))
                    {
                        this.BaseUrl = settings.BaseUrl;
                    }

                    this.CertAuthorityPkfHash = settings.CertAuthorityPkfHash;
                }
            }

            base.Update(entity);
        }

        private string _baseUrl;
        private string _username;
        private string _encryptedPassword;
        private string _certAuthorityPkfHash;
        private string _loadedCertAuthorityPkfHash;
    }
}
