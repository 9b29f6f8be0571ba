/*
 * Holds a tenant's server settings as four child settings objects (client settings, SMTP relay,
 * POP3 server and statistics) and serializes them with Newtonsoft.Json under camel-case keys. Each
 * child is created in the constructor, so a fresh instance never starts with null children. Each
 * property getter and setter works under the shared SyncRoot lock. The change notification is
 * raised only after the lock is released, and only when a different instance is assigned. Update
 * does not swap the children. It passes each child of the incoming entity to the matching child's
 * own Update, then calls the base Update.
 */
namespace GaldaTro.Orilla.Common.Models.Configuration
{
    using Newtonsoft.Json;

    /// <summary>The OrillaShoreServerConfigurationTenantServerSettings</summary>
    public class OrillaShoreServerConfigurationTenantServerSettings : EntityBase
    {
        /// <summary>
        /// Each field holds one child object; the property getters and setters read and write it
        /// only while SyncRoot is held.
        /// </summary>
        private OrillaShoreServerConfigurationTenantServerSettingsClientSettings _clientSettings;
        private OrillaShoreServerConfigurationTenantServerSettingsSmtpRelay _smtpRelay;
        private OrillaShoreServerConfigurationTenantServerSettingsPop3Server _pop3Server;
        private OrillaShoreServerConfigurationTenantServerSettingsStatistics _statistics;

        /// <summary>Initializes a new instance of the OrillaShoreServerConfigurationTenantServerSettings class</summary>
        public OrillaShoreServerConfigurationTenantServerSettings()
        {
            // Creating the children here gives Update an existing object to merge into for each of
            // the four properties, as long as no setter has since stored null.
            _clientSettings = new OrillaShoreServerConfigurationTenantServerSettingsClientSettings();
            _smtpRelay = new OrillaShoreServerConfigurationTenantServerSettingsSmtpRelay();
            _pop3Server = new OrillaShoreServerConfigurationTenantServerSettingsPop3Server();
            _statistics = new OrillaShoreServerConfigurationTenantServerSettingsStatistics();
        }

        /// <summary>
        /// The setter compares with == and stores under the lock. Assigning the instance already
        /// held returns early with no notification, while any other instance is stored and
        /// reported.
        /// </summary>
        [JsonProperty("clientSettings")]
        public OrillaShoreServerConfigurationTenantServerSettingsClientSettings ClientSettings
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._clientSettings;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._clientSettings == value)
                    {
                        return;
                    }

                    this._clientSettings = value;
                }

                // The notification is raised outside the lock, so handlers that read these
                // properties do not run while this setter still holds SyncRoot.
                this.TriggerOnPropertyChanged("ClientSettings", value);
            }
        }

        [JsonProperty("smtpRelay")]
        public OrillaShoreServerConfigurationTenantServerSettingsSmtpRelay SmtpRelay
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._smtpRelay;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._smtpRelay == value)
                    {
                        return;
                    }

                    this._smtpRelay = value;
                }

                this.TriggerOnPropertyChanged("SmtpRelay", value);
            }
        }

        [JsonProperty("pop3Server")]
        public OrillaShoreServerConfigurationTenantServerSettingsPop3Server Pop3Server
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._pop3Server;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._pop3Server == value)
                    {
                        return;
                    }

                    this._pop3Server = value;
                }

                this.TriggerOnPropertyChanged("Pop3Server", value);
            }
        }

        [JsonProperty("statistics")]
        public OrillaShoreServerConfigurationTenantServerSettingsStatistics Statistics
        {
            get
            {
                lock (this.SyncRoot)
                {
                    return this._statistics;
                }
            }
            set
            {
                lock (this.SyncRoot)
                {
                    if (this._statistics == value)
                    {
                        return;
                    }

                    this._statistics = value;
                }

                this.TriggerOnPropertyChanged("Statistics", value);
            }
        }

        /// <summary>Update the <see cref="OrillaShoreServerConfigurationTenantServerSettings"/> with the provided entity</summary>
        /// <param name="entity">The <see cref="EntityBase"/> entity to use as values for the current instance</param>
        public override void Update(EntityBase entity)
        {
            // Merging into the existing children keeps references that other code holds to them
            // valid. The changes surface as the children's own property notifications; no
            // ClientSettings, SmtpRelay, Pop3Server or Statistics notification is raised here.
            if (entity is OrillaShoreServerConfigurationTenantServerSettings o)
            {
            
                this.ClientSettings.Update(o.ClientSettings);
            
                this.SmtpRelay.Update(o.SmtpRelay);
            
                this.Pop3Server.Update(o.Pop3Server);
            
                this.Statistics.Update(o.Statistics);
            }

            // This runs whether or not the type test matched, so an entity of another type still
            // reaches the base Update.
            base.Update(entity);
        }
    }
}
