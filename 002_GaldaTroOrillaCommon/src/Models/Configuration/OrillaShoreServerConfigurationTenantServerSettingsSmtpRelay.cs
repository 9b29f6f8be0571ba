/*
 * Holds a tenant's SMTP relay settings: address, port, security type, credentials and two retry
 * timings. Newtonsoft.Json serializes them under camel-case keys. As with the client settings,
 * only the encrypted password is stored, and Password decrypts it on each read using the current
 * username. Each setter changes its field under SyncRoot and raises a notification only when the
 * value differs. Update copies all seven stored values from another instance of the same type.
 */
namespace GaldaTro.Orilla.Common.Models.Configuration
{
	using Newtonsoft.Json;
	using GaldaTro.Orilla.Common.Helpers;
	using System.Runtime.Serialization;
	using System.Xml.Serialization;

	/// <summary>The OrillaShoreServerConfigurationTenantServerSettingsSmtpRelay</summary>
	public class OrillaShoreServerConfigurationTenantServerSettingsSmtpRelay : EntityBase
	{
		private string _address;
		private uint _port;
		private uint _securityType;
		private string _username;
		private string _encryptedPassword;
		/// <summary>
		/// The retry timings are signed longs. Nothing here checks their range, so zero and
		/// negative values are stored as given.
		/// </summary>
		private long _maxMessageRetryMinutes;
		private long _messageRetryIntervalMinutes;

		/// <summary>Initializes a new instance of the OrillaShoreServerConfigurationTenantServerSettingsSmtpRelay class</summary>
		public OrillaShoreServerConfigurationTenantServerSettingsSmtpRelay()
		{
			// Port starts at 465. The other numbers start at 0 and the strings at null.
			_port = 465;
		}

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
					if (this._address == value)
					{
						return;
					}

					this._address = value;
				}

				this.TriggerOnPropertyChanged("Address", value);
			}
		}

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
					if (this._port == value)
					{
						return;
					}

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
				lock (this.SyncRoot)
				{
					return this._securityType;
				}
			}
			set
			{
				lock (this.SyncRoot)
				{
					if (this._securityType == value)
					{
						return;
					}

					this._securityType = value;
				}

				this.TriggerOnPropertyChanged("SecurityType", value);
			}
		}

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
					if (this._username == value)
					{
						return;
					}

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
				lock (this.SyncRoot)
				{
					return this._encryptedPassword;
				}
			}
			set
			{
				lock (this.SyncRoot)
				{
					if (this._encryptedPassword == value)
					{
						return;
					}

					this._encryptedPassword = value;
				}

				this.TriggerOnPropertyChanged("EncryptedPassword", value);
			}
		}

		/// <summary>
		/// Password is computed and not serialized by JSON, data contract or XML. It returns null
		/// when EncryptedPassword is null.
		/// </summary>
		[JsonIgnore, IgnoreDataMember, XmlIgnore]
		public string Password
		{
			get
			{
				if (EncryptedPassword == null)
				{
					return null;
				}
				// Decrypt receives the username field as well as the encrypted text. The result
				// therefore depends on both values at the time Password is read.
				return OrillaSecurityHelper.Decrypt(EncryptedPassword, _username);
			}
		}

		[JsonProperty("maxMessageRetryMinutes")]
		public long MaxMessageRetryMinutes
		{
			get
			{
				lock (this.SyncRoot)
				{
					return this._maxMessageRetryMinutes;
				}
			}
			set
			{
				lock (this.SyncRoot)
				{
					if (this._maxMessageRetryMinutes == value)
					{
						return;
					}

					this._maxMessageRetryMinutes = value;
				}

				this.TriggerOnPropertyChanged("MaxMessageRetryMinutes", value);
			}
		}

		[JsonProperty("messageRetryIntervalMinutes")]
		public long MessageRetryIntervalMinutes
		{
			get
			{
				lock (this.SyncRoot)
				{
					return this._messageRetryIntervalMinutes;
				}
			}
			set
			{
				lock (this.SyncRoot)
				{
					if (this._messageRetryIntervalMinutes == value)
					{
						return;
					}

					this._messageRetryIntervalMinutes = value;
				}

				this.TriggerOnPropertyChanged("MessageRetryIntervalMinutes", value);
			}
		}

		/// <summary>Update the <see cref="OrillaShoreServerConfigurationTenantServerSettingsSmtpRelay"/> with the provided entity</summary>
		/// <param name="entity">The <see cref="EntityBase"/> entity to use as values for the current instance</param>
		public override void Update(EntityBase entity)
		{
			if (entity is OrillaShoreServerConfigurationTenantServerSettingsSmtpRelay o)
			{
				// Update copies Username and EncryptedPassword in the same pass. A Password read
				// after Update therefore uses both values from the source instance.
				lock (this.SyncRoot)
				{
					this.Address = o.Address;

				this.Port = o.Port;

				this.SecurityType = o.SecurityType;

				this.Username = o.Username;

				this.EncryptedPassword = o.EncryptedPassword;

				this.MaxMessageRetryMinutes = o.MaxMessageRetryMinutes;

				this.MessageRetryIntervalMinutes = o.MessageRetryIntervalMinutes;

				}
			}

			// The base Update runs last, whether or not the entity matched this type.
			base.Update(entity);
		}
	}
}
