/*
 * Holds the client credentials and the allowed IP address, machine name and host name lists for a
 * tenant's server. Values are serialized with Newtonsoft.Json. Only the encrypted password is
 * stored; Password decrypts it on each read. Each setter stores a new value under SyncRoot and
 * raises a change notification after the lock is released. Update copies all five stored values
 * from another instance of the same type.
 */
namespace GaldaTro.Orilla.Common.Models.Configuration
{
	using Newtonsoft.Json;
	using GaldaTro.Orilla.Common.Helpers;
	using System.Runtime.Serialization;
	using System.Xml.Serialization;

	/// <summary>The OrillaShoreServerConfigurationTenantServerSettingsClientSettings</summary>
	public class OrillaShoreServerConfigurationTenantServerSettingsClientSettings : EntityBase
	{
		private string _username;
		private string _encryptedPassword;
		/// <summary>
		/// The three lists are held as the arrays that were assigned, without copying them.
		/// </summary>
		private string[] _allowedIpAddresses;
		private string[] _allowedMachineNames;
		private string[] _allowedHostNames;

		/// <summary>Initializes a new instance of the OrillaShoreServerConfigurationTenantServerSettingsClientSettings class</summary>
		public OrillaShoreServerConfigurationTenantServerSettingsClientSettings()
		{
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
		/// Password has no backing field and is excluded from JSON, data contract and XML
		/// serialization. Only EncryptedPassword is written out.
		/// </summary>
		[JsonIgnore, IgnoreDataMember, XmlIgnore]
		public string Password
		{
			get
			{
				// When no encrypted value is set, null is returned and Decrypt is never called.
				if (EncryptedPassword == null)
				{
					return null;
				}
				// The username is passed to Decrypt with the encrypted text. Changing Username
				// therefore changes the arguments for later reads of Password, even if
				// EncryptedPassword stays the same.
				return OrillaSecurityHelper.Decrypt(EncryptedPassword, _username);
			}
		}

		[JsonProperty("allowedIpAddresses")]
		public string[] AllowedIpAddresses
		{
			get
			{
				lock (this.SyncRoot)
				{
					return this._allowedIpAddresses;
				}
			}
			set
			{
				lock (this.SyncRoot)
				{
					if (this._allowedIpAddresses == value)
					{
						return;
					}

					this._allowedIpAddresses = value;
				}

				this.TriggerOnPropertyChanged("AllowedIpAddresses", value);
			}
		}

		[JsonProperty("allowedMachineNames")]
		public string[] AllowedMachineNames
		{
			get
			{
				lock (this.SyncRoot)
				{
					return this._allowedMachineNames;
				}
			}
			set
			{
				lock (this.SyncRoot)
				{
					if (this._allowedMachineNames == value)
					{
						return;
					}

					this._allowedMachineNames = value;
				}

				this.TriggerOnPropertyChanged("AllowedMachineNames", value);
			}
		}

		[JsonProperty("allowedHostNames")]
		public string[] AllowedHostNames
		{
			get
			{
				lock (this.SyncRoot)
				{
					return this._allowedHostNames;
				}
			}
			set
			{
				lock (this.SyncRoot)
				{
					if (this._allowedHostNames == value)
					{
						return;
					}

					this._allowedHostNames = value;
				}

				this.TriggerOnPropertyChanged("AllowedHostNames", value);
			}
		}

		/// <summary>Update the <see cref="OrillaShoreServerConfigurationTenantServerSettingsClientSettings"/> with the provided entity</summary>
		/// <param name="entity">The <see cref="EntityBase"/> entity to use as values for the current instance</param>
		public override void Update(EntityBase entity)
		{
			// Username, EncryptedPassword and the three allowed lists are merged here.
			if (entity is OrillaShoreServerConfigurationTenantServerSettingsClientSettings o)
			{
				// The setters below take SyncRoot again while this block already holds it. C#
				// locks are reentrant, so this does not deadlock. Their notifications fire while
				// the outer lock is still held.
				lock (this.SyncRoot)
				{
					this.Username = o.Username;

				this.EncryptedPassword = o.EncryptedPassword;
					this.AllowedIpAddresses = o.AllowedIpAddresses;
					this.AllowedMachineNames = o.AllowedMachineNames;
					this.AllowedHostNames = o.AllowedHostNames;

				}
			}

			// The base Update runs after the merge, including when the entity is not this type.
			base.Update(entity);
		}
	}
}
