/*
 * Holds a tenant's POP3 server settings: address, port, security type and interval.
 * Newtonsoft.Json serializes them under camel-case keys. Each setter stores the value under
 * SyncRoot and raises a notification only when the value actually changes. Update copies all four
 * values from another instance of the same type.
 */
namespace GaldaTro.Orilla.Common.Models.Configuration
{
	using Newtonsoft.Json;

	/// <summary>The OrillaShoreServerConfigurationTenantServerSettingsPop3Server</summary>
	public class OrillaShoreServerConfigurationTenantServerSettingsPop3Server : EntityBase
	{
		private string _address;
		/// <summary>
		/// The numeric settings are unsigned, so negative values cannot be stored.
		/// </summary>
		private uint _port;
		private uint _securityType;
		private uint _intervalSeconds;

		/// <summary>Initializes a new instance of the OrillaShoreServerConfigurationTenantServerSettingsPop3Server class</summary>
		public OrillaShoreServerConfigurationTenantServerSettingsPop3Server()
		{
			// Port starts at 995. SecurityType and IntervalSeconds start at 0 and Address at null
			// until they are set or deserialized.
			_port = 995;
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
					if (this._intervalSeconds == value)
					{
						return;
					}

					this._intervalSeconds = value;
				}

				this.TriggerOnPropertyChanged("IntervalSeconds", value);
			}
		}

		/// <summary>Update the <see cref="OrillaShoreServerConfigurationTenantServerSettingsPop3Server"/> with the provided entity</summary>
		/// <param name="entity">The <see cref="EntityBase"/> entity to use as values for the current instance</param>
		public override void Update(EntityBase entity)
		{
			if (entity is OrillaShoreServerConfigurationTenantServerSettingsPop3Server o)
			{
				// The setters are called in the order Address, IntervalSeconds, Port,
				// SecurityType, so notifications for changed values arrive in that order. They
				// fire while this outer lock is held.
				lock (this.SyncRoot)
				{
					this.Address = o.Address;

				this.IntervalSeconds = o.IntervalSeconds;

				this.Port = o.Port;

				this.SecurityType = o.SecurityType;

				}
			}

			// The base Update runs after the merge and also receives entities of any other type.
			base.Update(entity);
		}
	}
}
