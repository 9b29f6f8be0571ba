/*
 * Holds the shore server's configuration (flags, fetch settings and the list of tenants), persists
 * it as JSON next to the application and refreshes it periodically from a REST endpoint.
 * FetchConfigIfNeeded decides when to download, API_Get_OrillaShoreServerConfiguration posts the
 * request, and Update merges the received object into this one before Save writes it back. Tenants
 * are merged by username, and each gets Root pointed at this object. The loaded tenants then serve
 * client authentication and lookups by domain name or folder name.
 */
using System;
using System.Text;
using System.IO;
using AsyncSocketHandlerLib.Configuration;
using AsyncSocketHandlerLib.Logging;
using Newtonsoft.Json;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Models.EventArgs;
using FrameworkClasses.Containers;
using AsyncSocketHandlerLib.Arguments;
using GaldaTro.Orilla.Common.Helpers;

namespace GaldaTro.Orilla.Common.Models.Configuration
{
    #region Configuration
    public class OrillaShoreServerConfiguration : IntervalEntityBase, ILoggingConfiguration
    {
        private const string FileName = "GaldaTro.Orilla.Shore.Server.Configuration.json";

        /// <summary>
        /// Defaults are enabled, logging on, a 60-second base interval and an empty tenant list;
        /// _lastSettingsFetch at MinValue marks that no fetch has happened yet.
        /// </summary>
        public OrillaShoreServerConfiguration()
        {
            _lastSettingsFetch = DateTime.MinValue.Ticks;
            _enabled = true;
            _loggingEnabled = true;
            
            _settingsType = "Orilla Server Settings";

            IntervalSeconds = 60;
            _settings = new OrillaShoreServerConfigurationSettings();
            _tenants = new ThreadSafeList<OrillaShoreServerConfigurationTenant>();
        }

        /// <summary>
        /// Same defaults as the parameterless constructor; with autoLoad the saved file is merged
        /// in and rewritten immediately.
        /// </summary>
        public OrillaShoreServerConfiguration(bool autoLoad)
        {
            _lastSettingsFetch = DateTime.MinValue.Ticks;
            _enabled = true;
            _loggingEnabled = true;

            _settingsType = "Orilla Server Settings";

            IntervalSeconds = 60;
            _settings = new OrillaShoreServerConfigurationSettings();
            _tenants = new ThreadSafeList<OrillaShoreServerConfigurationTenant>();

            if (autoLoad)
            {
                Load();
            }
        }

        /// <summary>
        /// Merges another configuration into this one. Anything other than an
        /// OrillaShoreServerConfiguration only reaches base.Update, and null is ignored. The flags
        /// and settings are copied under SyncRoot, the tenants under the list's own lock.
        /// </summary>
        public override void Update(EntityBase entity)
        {
            if (entity == null)
                return;

            if (entity is OrillaShoreServerConfiguration ent)
            {
                lock (SyncRoot)
                {
                    Enabled = ent.Enabled;
                    LoggingEnabled = ent.LoggingEnabled;

                    _settings.Update(ent.Settings);
                }
                lock (_tenants.SyncRoot)
                {
                    if (ent.Tenants != null)
                    {
                        // Root is pointed at this object before the merge so tenants taken over
                        // from ent refer back to the live configuration.
                        foreach (OrillaShoreServerConfigurationTenant tenant in ent.Tenants)
                        {
                            tenant.Root = this;
                        }
                        // Tenants match when both have a client username and the names are equal
                        // after trimming and ignoring case, so "Abc " and "abc" match; a tenant
                        // without a username never matches any other.
                        _tenants.Update(ent.Tenants, (item1, item2) => {
                            if (item1.ServerSettings == null || item1.ServerSettings.ClientSettings == null)
                                return false;
                            if (item2.ServerSettings == null || item2.ServerSettings.ClientSettings == null)
                                return false;

                            if (string.IsNullOrWhiteSpace(item1.ServerSettings.ClientSettings.Username))
                                return false;

                            if (string.IsNullOrWhiteSpace(item2.ServerSettings.ClientSettings.Username))
                                return false;

                            if (item1.ServerSettings.ClientSettings.Username.Trim().ToLowerInvariant() != item2.ServerSettings.ClientSettings.Username.Trim().ToLowerInvariant())
                                return false;

                            return true;

                        }, (itemToUpdate, newValues) => {
                            itemToUpdate.Update(newValues);
                        }, false);
                    }
                    else
                    {
                        // A null tenant list in the incoming configuration empties the local list.
                        _tenants.Clear();
                    }
                }
            }

            base.Update(entity);
        }

        public event EventHandler<OnProvideVesselClientConfigurationEventArgs> OnProvideVesselClientConfiguration;

        /// <summary>
        /// Returns false when nobody subscribes to OnProvideVesselClientConfiguration or when a
        /// handler throws; the exception is swallowed.
        /// </summary>
        internal bool TriggerClientProviderEvent(OrillaShoreServerConfigurationTenant orillaVesselFullServerConfigurationTenant, OnProvideVesselClientConfigurationEventArgs args)
        {
            // Copying the delegate first keeps a concurrent unsubscribe from nulling it between
            // the check and the call.
            var handler = OnProvideVesselClientConfiguration;
            if (handler == null) 
                return false;

            try
            {
                handler.Invoke(this, args);
                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// A missing file leaves the defaults untouched, and a file that cannot be read or parsed
        /// is ignored silently. After a successful read the merged configuration is saved straight
        /// back, which rewrites the file from the merged state.
        /// </summary>
        public void Load()
        {
            string filename = Path.Combine(EnvironmentHelper.GetApplicationRootDirectory(), FileName);

            if (File.Exists(filename))
            {
                try
                {
                    OrillaShoreServerConfiguration configEntity = File.ReadAllText(filename, Encoding.UTF8).FromJson<OrillaShoreServerConfiguration>();
                    Update(configEntity);
                    Save();
                }
                catch
                {
                }
            }
        }
        
        /// <summary>
        /// Serialization happens under SyncRoot so the written JSON is a consistent snapshot;
        /// failures are only logged, and only when a logger is given.
        /// </summary>
        public void Save(IServiceLogger logger = null)
        {
            string filename = Path.Combine(EnvironmentHelper.GetApplicationRootDirectory(), FileName);

            try
            {
                lock (SyncRoot)
                {
                    File.WriteAllText(filename, this.ToJson(true), Encoding.UTF8);
                }
                
                logger?.LogThreadInfoMessage($"Successfully saved server configuration to file \"{filename}\"");
            }
            catch (Exception exc)
            {
                logger?.LogException(exc, $"Could not save server configuration to file \"{filename}\"");
            }
        }


        /// <summary>
        /// Each known tenant is tried in turn. The first 32 bytes of clientAuthentication are
        /// compared with the bytes returned by that tenant's
        /// ClientConfiguration.GetSha256HashCodeBytes, and the first match wins. With no match,
        /// tenant is null and BadCredentials is returned.
        /// </summary>
        public AuthenticationResult AuthenticateClient(byte[] clientAuthentication, out OrillaShoreServerConfigurationTenant tenant)
        {
            foreach (OrillaShoreServerConfigurationTenant knownTenant in Tenants.ToThreadSafeEnumerable())
            {
                byte[] passwordHash = new byte[32];
                try
                {
                    Buffer.BlockCopy(clientAuthentication, 0, passwordHash, 0, 32);
                } catch { }

                if (BufferHelpers.ByteArraysAreEqual(knownTenant.ClientConfiguration.GetSha256HashCodeBytes(), passwordHash))
                {
                    tenant = knownTenant;
                    return AuthenticationResult.Succeeded;
                }
            }
            tenant = null;
            return AuthenticationResult.BadCredentials;
        }


        /// <summary>
        /// notNeeded is true only when force is not set and Settings.IntervalSeconds is 0, which
        /// switches periodic fetching off. error is true only when the URL or credentials are
        /// missing. In every other case both are false, including a failed or rejected download,
        /// which is only logged. With force set, every tenant's client configuration reload is
        /// triggered first and the interval is bypassed.
        /// </summary>
        public void FetchConfigIfNeeded(out bool notNeeded, out bool error, bool force = false, IServiceLogger logger = null)
        {
            bool resetIntervals = false;
            // resetIntervals is true on the first fetch since start and on forced fetches; it is
            // handed to the tenants' reloads and to the request.
            if (_lastSettingsFetch == DateTime.MinValue.Ticks || force)
                resetIntervals = true;

            if (force)
            {
                foreach (OrillaShoreServerConfigurationTenant tenant in Tenants.ToThreadSafeEnumerable())
                {
                    tenant.ForceClientConfigReload(resetIntervals);
                }
            }

            if (!force && Settings.IntervalSeconds == 0)
            {
                notNeeded = true;
                error = false;
                return;
            }
            
            // With IntervalSeconds 60 and a last fetch at time T, a call at T+45s does nothing and
            // a call at T+61s downloads; the comparison uses UTC ticks.
            if (!force && DateTime.UtcNow <= new DateTime(_lastSettingsFetch).AddSeconds(Settings.IntervalSeconds))
            {
                // not needed!
            }
            else
            {
                // We want a reload!
                try
                {
                    // The timestamp is set before the attempt, so a failed or incomplete download
                    // is not retried until the interval has passed again.
                    _lastSettingsFetch = DateTime.UtcNow.Ticks;

                    if (!HaveAllSettingsFetchConfiguration())
                    {
                        logger?.LogThreadInfoMessage($"Could not download server configuration, because the URL and/or credentials are not provided.");
                        notNeeded = false;
                        error = true;
                        return;
                    }

                    OrillaShoreServerConfiguration newConfiguration = API_Get_OrillaShoreServerConfiguration(logger, resetIntervals);

                    if (newConfiguration != null)
                    {
                        // After the merge and save, tenants are told to reload their client
                        // configuration, and the new configuration is then merged and saved once
                        // more.
                        Update(newConfiguration);
                        Save();

                        foreach (OrillaShoreServerConfigurationTenant tenant in Tenants.ToThreadSafeEnumerable())
                        {
                            tenant.ForceClientConfigReload(resetIntervals);
                        }

                        Update(newConfiguration);
                        Save();


                        notNeeded = false;
                        error = false;
                        return;
                    }

                }  
                catch (Exception exc)
                {
                    logger?.LogException(exc, "Exception occurred during downloading of settings file");
                }
            }

            notNeeded = false;
            error = false;
        }

        /// <summary>
        /// Posts an empty body to Settings.Url with Settings.Username and Settings.Password and
        /// 10-minute timeouts, and expects a JSON configuration back. A response is accepted only
        /// if its SettingsType is "Orilla Server Settings", the value the constructors set;
        /// otherwise, or on failure, null is returned after logging. An invalid Settings.Url makes
        /// the Uri constructor throw, which FetchConfigIfNeeded catches.
        /// </summary>
        private OrillaShoreServerConfiguration API_Get_OrillaShoreServerConfiguration(IServiceLogger logger = null, bool logjson = false)
        {

            logger?.LogThreadInfoMessage($"Starting to execute settings REST request to: {Settings.Url}");

            Exception fetchException;
            bool successful;
            int httpStatusCode;
            DateTime requestExecutedTimeUtc;

            OrillaShoreServerConfiguration response_config = FrameworkClasses.Helpers.HttpFetchHelper.StreamPostRestCall<OrillaShoreServerConfiguration>(
                out fetchException, out successful, out httpStatusCode, out requestExecutedTimeUtc,
                new Uri(Settings.Url), 0, "application/json",
                TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10), (fillStream) =>
                {
                }, Settings.Username, Settings.Password);


            if (successful && response_config != null)
            {
                if (response_config.SettingsType != "Orilla Server Settings")
                {
                    logger?.LogThreadInfoMessage($"Settings REST request successful, but server responded with settingsType: \"{response_config.SettingsType}\".\r\n{response_config.ToJson(true)}");
                }
                else
                {
                    logger?.LogThreadInfoMessage($"Settings REST request successful");
                    return response_config;
                }
            }
            else
            {
                logger?.LogException(fetchException, "Settings REST request failed.");
            }

            return null;
        }


        /// <summary>
        /// Requires a non-blank base URL, username and password before a download is tried.
        /// </summary>
        private bool HaveAllSettingsFetchConfiguration()
        {
            if (string.IsNullOrWhiteSpace(Settings.BaseUrl))
                return false;

            if (string.IsNullOrWhiteSpace(Settings.Username))
                return false;

            if (string.IsNullOrWhiteSpace(Settings.Password))
                return false;

            return true;
        }


        /// <summary>
        /// True only when the tenant is in Tenants and the mailbox is in that tenant's client
        /// configuration mailboxes; the two flags add checks that tenant and mailbox are enabled.
        /// </summary>
        public bool IsValidTenantAndMailbox(OrillaShoreServerConfigurationTenant tenant, OrillaVesselServerConfigurationTenantMailbox mailbox, bool checkTenantActive, bool checkMailboxActive)
        {
            if (Tenants.IndexOf(tenant) < 0)
                return false;
            if (checkTenantActive)
                if (!tenant.Enabled)
                    return false;

            if (tenant.ClientConfiguration.Mailboxes.IndexOf(mailbox) < 0)
                return false;

            if (checkMailboxActive)
                if (!mailbox.Enabled)
                    return false;

            return true;
        }


        /// <summary>
        /// Compares each tenant's domain names with domainNameToFind after trimming and ignoring
        /// case, and returns the first tenant that has it.
        /// </summary>
        public bool HasTenantWithDomainName(string domainNameToFind, out OrillaShoreServerConfigurationTenant foundTenant)
        {
            foreach (OrillaShoreServerConfigurationTenant knownTenant in Tenants.ToThreadSafeEnumerable())
            {
                foreach (string domainName in knownTenant.ClientConfiguration.AllDomainNames(false, false))
                {
                    if (domainName.Trim().ToLowerInvariant() == domainNameToFind.Trim().ToLowerInvariant())
                    {
                        foundTenant = knownTenant;
                        return true;
                    }
                }
            }
            foundTenant = null;
            return false;
        }

        /// <summary>
        /// Folder names are tenant_# followed by a tenant UID. For example, "tenant_#42" finds the
        /// tenant whose TenantUid is 42. "tenant_#" alone, a missing prefix or a non-numeric rest
        /// gives false with foundTenant null.
        /// </summary>
        public bool FindTenantByFolderName(string folderName, out OrillaShoreServerConfigurationTenant foundTenant)
        {
            const string prefix = "tenant_#";
            if (folderName.StartsWith(prefix) && folderName.Length>prefix.Length)
            {
                if (long.TryParse(folderName.Substring(prefix.Length), out long tenantUid))
                {
                    foreach (OrillaShoreServerConfigurationTenant knownTenant in Tenants.ToThreadSafeEnumerable())
                    {
                        if (knownTenant.ClientConfiguration.TenantUid == tenantUid)
                        {
                            foundTenant = knownTenant;
                            return true;
                        }
                    }
                }
            }
            foundTenant = null;
            return false;
        }







        /// <summary>
        /// Like the other properties, the setter changes the field under SyncRoot but raises
        /// TriggerOnPropertyChanged outside the lock, and only when the value actually changed.
        /// </summary>
        [JsonProperty("enabled")]
        public bool Enabled
        {
            get { lock (SyncRoot) { return _enabled; } }
            set { lock (SyncRoot) {
                    if (_enabled == value)
                        return;
                    _enabled = value;
                }
                TriggerOnPropertyChanged("Enabled", value); }
        }

        [JsonProperty("loggingEnabled")]
        public bool LoggingEnabled
        {
            get { lock (SyncRoot) { return _loggingEnabled; } }
            set
            {
                lock (SyncRoot)
                {
                    if (_loggingEnabled == value)
                        return;
                    _loggingEnabled = value;
                }
                TriggerOnPropertyChanged("LoggingEnabled", value);
            }
        }

        

        /// <summary>
        /// Objects are compared by reference, so assigning the same instance raises no change
        /// event, while a new instance with identical contents does.
        /// </summary>
        [JsonProperty("settings")]
        public OrillaShoreServerConfigurationSettings Settings
        {
            get { lock (SyncRoot) { return _settings; } }
            set
            {
                lock (SyncRoot)
                {
                    if (Object.ReferenceEquals(_settings, value))
                        return;
                    _settings = value;
                }
                TriggerOnPropertyChanged("Settings", value);
            }
        }

        /// <summary>
        /// Assigning a new list points Root of each of its tenants at this configuration.
        /// </summary>
        [JsonProperty("tenants")]
        public ThreadSafeList<OrillaShoreServerConfigurationTenant> Tenants
        {
            get { lock (SyncRoot) { return _tenants; } }
            set
            {
                lock (SyncRoot)
                {
                    if (Object.ReferenceEquals(_tenants, value))
                        return;

                    _tenants = value;
                    foreach (OrillaShoreServerConfigurationTenant tenant in value)
                    {
                        tenant.Root = this;
                    }
                }
                TriggerOnPropertyChanged("Tenants", value);
            }
        }

        /// <summary>
        /// API_Get_OrillaShoreServerConfiguration checks this value on downloaded configurations.
        /// </summary>
        [JsonProperty("settingsType")]
        public string SettingsType
        {
            get { lock (SyncRoot) { return _settingsType; } }
            set
            {
                lock (SyncRoot)
                {
                    if (_settingsType == value)
                        return;
                    _settingsType = value;
                }
                TriggerOnPropertyChanged("SettingsType", value);
            }
        }


        /// <summary>
        /// UTC ticks of the last download attempt; DateTime.MinValue ticks means none yet.
        /// </summary>
        private long _lastSettingsFetch;

        private bool _enabled;

        
        private bool _loggingEnabled;


        private OrillaShoreServerConfigurationSettings _settings;

        private ThreadSafeList<OrillaShoreServerConfigurationTenant> _tenants;


        private string _settingsType;
    }
    #endregion
}
