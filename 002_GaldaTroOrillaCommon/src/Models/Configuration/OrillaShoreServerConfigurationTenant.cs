/*
 * Represents one shore-side tenant and lazily supplies its vessel client configuration. Reading
 * ClientConfiguration decides whether a reload is due, because one was forced or because the
 * client settings' interval expired, and then asks Root to raise its provider event. A returned
 * tenant is merged into the cached copy, followed by Root.Update(null). ForceClientConfigReload
 * only sets the flag that the next read consumes, and Update merges server settings, TenantUid and
 * Enabled from another tenant.
 */
using Newtonsoft.Json;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.EventArgs;
using GaldaTro.Orilla.Common.Models.Statistics;
using FrameworkClasses.Helpers;
using System;
using System.Xml.Serialization;

namespace GaldaTro.Orilla.Common.Models.Configuration
{
    public class OrillaShoreServerConfigurationTenant : EntityBase
    {
        /// <summary>
        /// Back-reference to the owning configuration; while it is null, the getter returns the
        /// cached client configuration and never reloads.
        /// </summary>
        internal OrillaShoreServerConfiguration Root;

        /// <summary>
        /// The first ClientConfiguration read with a Root attached consumes this flag.
        /// </summary>
        private bool _forceClientConfigReload = true; // Force initial download of configuration
        private bool _logJson = true;
        
        /// <summary>
        /// Request a forced client configuration download regardless of interval configuration
        /// . At most one request is performed every 15 seconds
        /// </summary>
        public void ForceClientConfigReload(bool logJSON = true)
        {
            // Prepare parameters for URL
            string endPoint = OrillaConfigurationUrlHelper.GetEndPointUrl("shore/vessel_settings", this.Root?.Settings?.BaseUrl);

            // The throttle key combines the settings endpoint URL and the client username, so each
            // endpoint and user pair is limited separately. When the helper returns false, the
            // flag and logJSON stay unchanged.
            string targetContext = $"{endPoint}_{this.ServerSettings.ClientSettings.Username}";
            if (TaskHelpers.NotLockedOrExpired("forcedconfigreload", targetContext, TimeSpan.FromSeconds(15), false))
            {
                this._forceClientConfigReload = true;
                this._logJson = logJSON;
            }
        }

        /// <summary>
        /// Reports logJSON from the last accepted forced reload; it stays true until one is
        /// accepted with false.
        /// </summary>
        public bool LogJson() => this._logJson;

        private long _tenantUid;

        [JsonProperty("tenantUid")]
        public long TenantUid
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._tenantUid;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._tenantUid == value) return;
                    this._tenantUid = value;
                }
                this.TriggerOnPropertyChanged("TenantUid", value);
            }
        }

        private OrillaShoreServerStatistics _statistics = new OrillaShoreServerStatistics();

        [JsonProperty("Statistics")]
        public OrillaShoreServerStatistics Statistics
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._statistics;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._statistics == value) return;
                    this._statistics = value;
                }
                this.TriggerOnPropertyChanged("Statistics", value);
            }
        }

        private OrillaVesselServerConfigurationTenant _clientConfiguration = new OrillaVesselServerConfigurationTenant();

        [JsonProperty("ClientConfiguration")]
        public OrillaVesselServerConfigurationTenant ClientConfiguration
        {
            get
            {
                // Evaluated before the lock. An IntervalSeconds of zero or less turns off
                // interval-based reloads, leaving only forced ones.
                var forceReload = this._forceClientConfigReload || 
                                  (this._clientConfiguration.ServerSettings.Settings.IntervalSeconds > 0 && 
                                   this._clientConfiguration.ServerSettings.Settings.IntervalExpired);
                
                OrillaVesselServerConfigurationTenant clientConfiguration;
                lock (SyncRoot)
                {
                    clientConfiguration = this._clientConfiguration;

                    if (this.Root == null)
                    {
                        return this._clientConfiguration;
                    }
                }

                if (forceReload)
                {
                    // Cleared before the provider event is raised, so a failed or empty attempt is
                    // not repeated on the next read unless the interval check fires or another
                    // force is requested.
                    this._forceClientConfigReload = false;
                    var eventArgs = new OnProvideVesselClientConfigurationEventArgs(this);
                    // When this call returns false, nothing further happens and the cached
                    // configuration is returned as is.
                    if (this.Root.TriggerClientProviderEvent(this, eventArgs))
                    {
                        if (eventArgs.Result != null)
                        {
                            var tenant = eventArgs.Result.Tenant;
                            if (tenant != null)
                            {
                                // Merges into the cached instance rather than replacing it, so
                                // existing references and event subscriptions on it stay valid.
                                clientConfiguration.Update(tenant);
                                this.Root.Update(null);
                            }

                            // A non-null result resets the failure count even when it carries no
                            // tenant, while a null result schedules a new retry interval.
                            clientConfiguration.ServerSettings.Settings.ResetFailureCount();
                        }
                        else
                        {
                            clientConfiguration.ServerSettings.Settings.SetNewRetryInterval();
                        }
                    }
                }
                
                return clientConfiguration;
            }
            // Replaces the cached instance without an equality check and without a change event,
            // unlike the other setters.
            set
            {
                lock (SyncRoot)
                {
                    this._clientConfiguration = value;
                }
            }
        }

        private bool _enabled = true;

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

        private OrillaShoreServerConfigurationTenantServerSettings _serverSettings;

        [JsonProperty("serverSettings")]
        public OrillaShoreServerConfigurationTenantServerSettings ServerSettings
        {
            get
            {
                lock (SyncRoot)
                {
                    return this._serverSettings;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (this._serverSettings == value) return;
                    this._serverSettings = value;
                }
                this.TriggerOnPropertyChanged("ServerSettings", value);
            }
        }

        /// <summary>
        /// Creates ServerSettings up front, so Update and ForceClientConfigReload can dereference
        /// it on a fresh instance.
        /// </summary>
        public OrillaShoreServerConfigurationTenant()
        {
            this._serverSettings = new OrillaShoreServerConfigurationTenantServerSettings();
        }

        public override void Update(EntityBase entity)
        {
            var tenant = entity as OrillaShoreServerConfigurationTenant;
            if (tenant != null)
            {
                // Server settings are merged first and outside this lock. Update never copies
                // Statistics or ClientConfiguration.
                ServerSettings.Update(tenant.ServerSettings);

                lock (SyncRoot)
                {
                    this.TenantUid = tenant.TenantUid;
                    this.Enabled = tenant.Enabled;
                }
            }

            base.Update(entity);
        }
    }
}
