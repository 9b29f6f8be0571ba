/*
 * Describes one terminal profile of a tenant: identity, device model, network address and port,
 * APN, profile id, credentials, serial port and port configuration. Properties read and write
 * under SyncRoot and raise a change event on a real change. The password is held only in encrypted
 * form, with the username passed as a second argument to the security helper, so Username must be
 * set before Password is assigned. ToString builds a one-line description with the password
 * masked, and Update copies every stored field from another profile.
 */
using Newtonsoft.Json;
using GaldaTro.Orilla.Common.Helpers;
using System.Text;
using System.Xml.Serialization;

namespace GaldaTro.Orilla.Common.Models.Configuration
{
    public class OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile : EntityBase
    {
        [JsonProperty("id")]
        public uint Id
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._id;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._id == value) return;
                    this._id = value;
                }
                this.TriggerOnPropertyChanged("Id", value);
            }
        }

        [JsonProperty("name")]
        public string Name
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._name;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._name == value) return;
                    this._name = value;
                }
                this.TriggerOnPropertyChanged("Name", value);
            }
        }

        [JsonProperty("deviceModel")]
        public string DeviceModel
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._deviceModel;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._deviceModel == value) return;
                    this._deviceModel = value;
                }
                this.TriggerOnPropertyChanged("DeviceModel", value);
            }
        }

        [JsonProperty("address")]
        public string Address
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._address;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._address == value) return;
                    this._address = value;
                }
                this.TriggerOnPropertyChanged("Address", value);
            }
        }

        [JsonProperty("port")]
        public uint? Port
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

        [JsonProperty("apn")]
        public string Apn
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._apn;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._apn == value) return;
                    this._apn = value;
                }
                this.TriggerOnPropertyChanged("Apn", value);
            }
        }

        /// <summary>
        /// Nullable like Port, so an unset profile id prints as an empty value in ToString.
        /// </summary>
        [JsonProperty("profileId")]
        public uint? ProfileId
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._profileId;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._profileId == value) return;
                    this._profileId = value;
                }
                this.TriggerOnPropertyChanged("ProfileId", value);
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

        /// <summary>
        /// This cipher text is what gets serialized as JSON; the Password property is excluded from
        /// JSON.
        /// </summary>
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

        [JsonProperty("serialPort")]
        public string SerialPort
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._serialPort;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._serialPort == value) return;
                    this._serialPort = value;
                }
                this.TriggerOnPropertyChanged("SerialPort", value);
            }
        }

        [JsonProperty("portConfiguration")]
        public string PortConfiguration
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._portConfiguration;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._portConfiguration == value) return;
                    this._portConfiguration = value;
                }
                this.TriggerOnPropertyChanged("PortConfiguration", value);
            }
        }

        /// <summary>
        /// Backing fields start as zero or null, so a new profile has no address, port or
        /// credentials.
        /// </summary>
        private uint _id;
        private string _name;
        private string _deviceModel;
        private string _address;
        private uint? _port;
        private string _apn;
        private uint? _profileId;
        private string _username;
        private string _encryptedPassword;

        public string _serialPort;

        public string _portConfiguration;

        [JsonIgnore]
        public string Password
        { 
            get
            {
                // Only null short-circuits here. An empty string still goes through the decryption
                // helper, unlike the shore settings, which treat a blank value as null.
                if (this.EncryptedPassword == null)
                {
                    return null;
                }

                // Reads _username directly rather than through the locked Username getter.
                return OrillaSecurityHelper.Decrypt(this.EncryptedPassword, this._username);
            }
            set
            {
                // The assignment is dropped without notice when either the value or the username
                // is null. In an object initializer, Username therefore has to come before
                // Password.
                if (value == null || this._username == null)
                {
                    return;
                }

                // Going through the EncryptedPassword setter means the change event names
                // EncryptedPassword, not Password.
                this.EncryptedPassword = OrillaSecurityHelper.Encrypt(value, this._username);
            }
        }
        
        /// <summary>
        /// Values come from the locked getters one at a time, so a concurrent update can mix old
        /// and new fields in one string.
        /// </summary>
        public override string ToString()
        {
            var outString = new StringBuilder();

            outString.Append("Name \"" + this.Name + "\" ");
            outString.Append("Devicemodel \"" + this.DeviceModel + "\" ");
            outString.Append("Address \"" + this.Address + "\" ");
            // Interpolation renders a null Port as an empty string, giving Port "" for an unset
            // port.
            outString.Append($"Port \"{this.Port}\" ");
            outString.Append("Apn \"" + this.Apn + "\" ");
            outString.Append("User \"" + this.Username + "\" ");
            // Shows three asterisks when an encrypted password is stored and an empty value when
            // none is, so neither the cipher text nor the plain password is written.
            outString.Append("EncryptedPassword \"" + (this.EncryptedPassword == null ? "" : "***") + "\" ");
            outString.Append($"ProfileId \"{this.ProfileId}\"");
            outString.Append("SerialPort \"" + this.SerialPort + "\" ");
            outString.Append("PortConfiguration \"" + this.PortConfiguration + "\" ");

            return outString.ToString();
        }

        /// <summary>
        /// EncryptedPassword is copied as cipher text together with Username, so the copy decrypts
        /// with the same username argument as the source.
        /// </summary>
        public override void Update(EntityBase entity)
        {
            var profile = entity as OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile;
            if (profile != null)
            {
                // Eleven fields are copied under one outer lock, and each setter fires its own
                // event only where the value differs.
                lock (SyncRoot)
                {
                    this.Id = profile.Id;
                    this.Name = profile.Name;
                    this.DeviceModel = profile.DeviceModel;
                    this.Address = profile.Address;
                    this.Port = profile.Port;
                    this.Apn = profile.Apn;
                    this.ProfileId = profile.ProfileId;
                    this.Username = profile.Username;
                    this.EncryptedPassword = profile.EncryptedPassword;
                    this.SerialPort = profile.SerialPort;
                    this.PortConfiguration = profile.PortConfiguration;
                }
            }

            base.Update(entity);
        }
    }
}
