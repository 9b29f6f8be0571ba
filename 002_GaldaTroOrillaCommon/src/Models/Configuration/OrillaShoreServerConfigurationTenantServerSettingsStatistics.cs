namespace GaldaTro.Orilla.Common.Models.Configuration
{
	using Newtonsoft.Json;

	/// <summary>The OrillaShoreServerConfigurationTenantServerSettingsStatistics</summary>
	public class OrillaShoreServerConfigurationTenantServerSettingsStatistics : IntervalEntityBase
	{
		/// <summary>
		/// Both fields, together with the interval inherited from IntervalEntityBase, are
		/// serialized. ApiKey is stored as plain text.
		/// </summary>
		private string _apiKey;
		private string _url;

		/// <summary>Initializes a new instance of the OrillaShoreServerConfigurationTenantServerSettingsStatistics class</summary>
		public OrillaShoreServerConfigurationTenantServerSettingsStatistics()
		{
		}

		[JsonProperty("apiKey")]
		public string ApiKey
		{
			get
			{
				lock (this.SyncRoot)
				{
					return this._apiKey;
				}
			}
			set
			{
				lock (this.SyncRoot)
				{
					if (this._apiKey == value)
					{
						return;
					}

					this._apiKey = value;
				}

				this.TriggerOnPropertyChanged("ApiKey", value);
			}
		}

		[JsonProperty("url")]
		public string Url
		{
			get
			{
				lock (this.SyncRoot)
				{
					return this._url;
				}
			}
			set
			{
				lock (this.SyncRoot)
				{
					if (this._url == value)
					{
						return;
					}

					this._url = value;
				}

				this.TriggerOnPropertyChanged("Url", value);
			}
		}

		/// <summary>Update the <see cref="OrillaShoreServerConfigurationTenantServerSettingsStatistics"/> with the provided entity</summary>
		/// <param name="entity">The <see cref="EntityBase"/> entity to use as values for the current instance</param>
		public override void Update(EntityBase entity)
		{
			if (entity is OrillaShoreServerConfigurationTenantServerSettingsStatistics o)
			{
				// Only ApiKey and Url are copied here. Any fields inherited from
				// IntervalEntityBase are left to base.Update.
				lock (this.SyncRoot)
				{
					this.ApiKey = o.ApiKey;

				this.Url = o.Url;

				}
			}

			base.Update(entity);
		}
	}
}
