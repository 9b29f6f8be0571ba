/*
 * Defines thread-safe, JSON-serializable configuration entities for one tenant of a vessel server.
 * These are the per-tenant protocol server settings, a reusable interval and retry timer, and the
 * tenant root holding mailboxes, file exports and file imports. Every property reads and writes
 * its backing field under the entity's SyncRoot, and most setters raise a property-changed
 * notification only when the value actually changes. Each type's Update override merges another
 * instance into the live one: scalar values are copied, child entities are updated in place, and
 * lists are reconciled by a key. The tenant also raises events for configuration refreshes and
 * certificate downloads, and derives cached domain names and authentication hash bytes from its
 * mailboxes and server settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Serialization;
using FrameworkClasses.Containers;
using FrameworkClasses.Helpers;
using Newtonsoft.Json;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.EventArgs;
using GaldaTro.Orilla.Common.Models.Messages;

namespace GaldaTro.Orilla.Common.Models.Configuration
{
    #region Orilla Server Tenant Server Settings Server VesselServer

    /// <summary>
    /// Groups the SMTP, POP3, IMAP and web server settings and the terminal profiles of a tenant,
    /// so they can be serialized and merged as one unit.
    /// </summary>
    public class OrillaVesselServerConfigurationTenantServerSettingsVesselServer : EntityBase
    {
        private OrillaVesselServerConfigurationTenantServerSettingsSmtpServer _smtpServer;
        private OrillaVesselServerConfigurationTenantServerSettingsImapServer _imapServer;
        private OrillaVesselServerConfigurationTenantServerSettingsWebServer _webServer;
        private OrillaVesselServerConfigurationTenantServerSettingsPop3Server _pop3Server;
        private ThreadSafeList<OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile> _terminalProfiles;

        /// <summary>
        /// Creates every child up front, so Update can call Update on the four server objects and
        /// can lock the terminal profile list without null checks on a freshly built instance.
        /// </summary>
        public OrillaVesselServerConfigurationTenantServerSettingsVesselServer()
        {
            _smtpServer = new OrillaVesselServerConfigurationTenantServerSettingsSmtpServer();
            _pop3Server = new OrillaVesselServerConfigurationTenantServerSettingsPop3Server();
            _imapServer = new OrillaVesselServerConfigurationTenantServerSettingsImapServer();
            _webServer = new OrillaVesselServerConfigurationTenantServerSettingsWebServer();
            _terminalProfiles = new ThreadSafeList<OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile>();
        }

        [JsonProperty("smtpServer")]
        public OrillaVesselServerConfigurationTenantServerSettingsSmtpServer SmtpServer
        {
            get
            {
                lock (SyncRoot)
                {
                    return _smtpServer;
                }
            }
            // Uses reference equality, so assigning the same instance again is a no-op, while any
            // different instance triggers a notification. The notification is raised after the
            // lock is released.
            set
            {
                lock (SyncRoot)
                {
                    if (ReferenceEquals(_smtpServer, value))
                        return;

                    _smtpServer = value;
                }
                TriggerOnPropertyChanged(nameof(SmtpServer), value);
            }
        }

        [JsonProperty("imapServer")]
        public OrillaVesselServerConfigurationTenantServerSettingsImapServer ImapServer
        {
            get
            {
                lock (SyncRoot)
                {
                    return _imapServer;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (ReferenceEquals(_imapServer, value))
                        return;

                    _imapServer = value;
                }
                TriggerOnPropertyChanged(nameof(ImapServer), value);
            }
        }

        [JsonProperty("webServer")]
        public OrillaVesselServerConfigurationTenantServerSettingsWebServer WebServer
        {
            get
            {
                lock (SyncRoot)
                {
                    return _webServer;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (ReferenceEquals(_webServer, value))
                        return;

                    _webServer = value;
                }
                TriggerOnPropertyChanged(nameof(WebServer), value);
            }
        }

        [JsonProperty("pop3Server")]
        public OrillaVesselServerConfigurationTenantServerSettingsPop3Server Pop3Server
        {
            get
            {
                lock (SyncRoot)
                {
                    return _pop3Server;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (ReferenceEquals(_pop3Server, value))
                        return;

                    _pop3Server = value;
                }
                TriggerOnPropertyChanged(nameof(Pop3Server), value);
            }
        }

        [JsonProperty("terminalProfiles")]
        public ThreadSafeList<OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile> TerminalProfiles
        {
            get
            {
                lock (SyncRoot)
                {
                    return _terminalProfiles;
                }
            }
            // Replacing the whole list raises a change notification. Adding items to the existing
            // list does not pass through this setter.
            set
            {
                lock (SyncRoot)
                {
                    if (ReferenceEquals(_terminalProfiles, value))
                        return;

                    _terminalProfiles = value;
                }
                TriggerOnPropertyChanged(nameof(TerminalProfiles), value);
            }
        }

        /// <summary>
        /// Merges in place rather than replacing references, so objects other code already holds
        /// keep receiving the new values. Any entity of a different type skips the merge and only
        /// reaches base.Update.
        /// </summary>
        public override void Update(EntityBase entity)
        {
            if (entity is OrillaVesselServerConfigurationTenantServerSettingsVesselServer foundEntity)
            {
                SmtpServer.Update(foundEntity.SmtpServer);
                Pop3Server.Update(foundEntity.Pop3Server);
                ImapServer.Update(foundEntity.ImapServer);
                WebServer.Update(foundEntity.WebServer);

                // A deserialized or assigned null list is replaced with an empty one first,
                // because the lock and the merge below both dereference it.
                if (TerminalProfiles == null)
                    TerminalProfiles = new ThreadSafeList<OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile>();

                lock (TerminalProfiles.SyncRoot)
                {
                    // Terminal profiles are paired by Id and matched ones are updated in place.
                    // The list is locked for the whole merge so readers never see it half
                    // reconciled.
                    TerminalProfiles.Update(foundEntity.TerminalProfiles, (item1, item2) => item1.Id == item2.Id, (item1, item2) => item1.Update(item2), true);
                }
            }

            base.Update(entity);
        }
    }

    #endregion Orilla Server Tenant Server Settings Server VesselServer

    #region Orilla Server Tenant Server Check Base

    /// <summary>
    /// Base for entities checked on a timer. It keeps the configured interval, the time of the last
    /// check in UTC ticks, and a runtime-only failure counter.
    /// </summary>
    public class IntervalEntityBase : EntityBase
    {
        /// <summary>
        /// The check period in seconds. Zero turns the timer off, so IntervalExpired never reports
        /// true.
        /// </summary>
        private uint _intervalSeconds;
        private uint _failureCount;
        /// <summary>
        /// Holds UTC ticks. The constructor starts it at DateTime.MinValue, so the first expiry
        /// check with a non-zero interval succeeds at once.
        /// </summary>
        private long _lastInterval;

        [JsonProperty("intervalSeconds")]
        public uint IntervalSeconds
        {
            get
            {
                lock (SyncRoot)
                {
                    return _intervalSeconds;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (_intervalSeconds == value)
                        return;

                    _intervalSeconds = value;
                }
                TriggerOnPropertyChanged(nameof(IntervalSeconds), value);
            }
        }

        /// <summary>
        /// Neither serializer writes this, so it counts failures only for the life of the process.
        /// </summary>
        [XmlIgnore]
        [JsonIgnore]
        public uint FailureCount
        {
            get
            {
                lock (SyncRoot)
                {
                    return _failureCount;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (_failureCount == value)
                        return;

                    _failureCount = value;
                }
                TriggerOnPropertyChanged(nameof(FailureCount), value);
            }
        }

        [XmlIgnore]
        [JsonIgnore]
        public long LastInterval
        {
            // Never returns a moment in the future: if the stored ticks are ahead of the current
            // UTC time, they are pulled back to now and the stored value is changed too.
            get
            {
                lock (SyncRoot)
                {
                    if (_lastInterval > DateTime.UtcNow.Ticks)
                        _lastInterval = DateTime.UtcNow.Ticks;

                    return _lastInterval;
                }
            }
            // Unlike the other setters, this one has no equality check and raises no notification.
            set
            {
                lock (SyncRoot)
                {
                    _lastInterval = value;
                }
            }
        }

        /// <summary>
        /// Copies the interval and keeps the later of the two last-check timestamps, so merging an
        /// older snapshot never makes a check due sooner than it already was.
        /// </summary>
        public override void Update(EntityBase entity)
        {
            if (entity is IntervalEntityBase foundEntity)
            {
                lock (SyncRoot)
                {
                    IntervalSeconds = foundEntity.IntervalSeconds;
                    LastInterval = LastInterval > foundEntity.LastInterval ? LastInterval : foundEntity.LastInterval;
                }
            }

            base.Update(entity);
        }

        [XmlIgnore]
        [JsonIgnore]
        public bool IntervalExpired
        {
            // Reading this has a side effect. When it returns true it stamps the current time, so
            // it fires once per period. With IntervalSeconds 60 and the last check 61 seconds ago
            // it returns true, and an immediate second read returns false.
            get
            {
                lock (SyncRoot)
                {
                    if (IntervalSeconds == 0)
                        return false;

                    // Reads the field directly rather than the LastInterval getter, so a future
                    // timestamp set by SetNewRetryInterval is compared as stored.
                    var res = ( DateTime.UtcNow - new DateTime(_lastInterval) ) > TimeSpan.FromSeconds(IntervalSeconds);

                    if (res)
                        LastInterval = DateTime.UtcNow.Ticks;

                    return res;
                }
            }
        }

        public void ResetFailureCount()
        {
            FailureCount = 0;
        }

        /// <summary>
        /// Records a failed attempt: it bumps FailureCount and moves the last-check time so that
        /// the next expiry falls a fixed 120 seconds from now, whatever the configured interval.
        /// </summary>
        public void SetNewRetryInterval()
        {
            lock (SyncRoot)
            {
                // Example with IntervalSeconds 30: last becomes now plus 90 s, and the check
                // expires when elapsed time exceeds 30 s, at now plus 120 s. With 300 the offset
                // is minus 180 s, which again gives now plus 120 s. The subtraction uses a long,
                // so intervals above 120 go negative instead of wrapping.
                DateTime last = DateTime.UtcNow;
                
                // Slow down retry attempts: the next one becomes due two minutes from now.
                last = last.AddSeconds(120L - IntervalSeconds);

                LastInterval = last.Ticks;
                FailureCount++;
            }
        }

        public IntervalEntityBase()
        {
            _lastInterval = DateTime.MinValue.Ticks;
        }
    }

    #endregion Orilla Server Tenant Server Check Base

    #region Orilla Server Tenant Configuration Tenant

    /// <summary>
    /// Root configuration of a single tenant. It owns the server settings, mailboxes and file
    /// transfer lists, caches the set of domain names served, and builds the hash bytes used to
    /// identify the tenant to its settings endpoint.
    /// </summary>
    public class OrillaVesselServerConfigurationTenant : EntityBase
    {
        public event EventHandler<OnUpdateVesselTenantConfigurationEventArgs> OnUpdateConfiguration;
        public event EventHandler<DownloadCertificateAuthorityCertificateEventArgs> OnDownloadCertificateAuthorityCertificate;

        /// <summary>
        /// Delegates the download to whichever handler is subscribed. The handler is expected to
        /// fill eventArg.Result, and with no subscriber the result is null.
        /// </summary>
        internal X509Certificate2 DownloadCertificateAuthorityCertificate()
        {
            // Copying the delegate to a local first means an unsubscribe on another thread between
            // the null check and the call cannot leave a null to invoke.
            var tmpEvent = OnDownloadCertificateAuthorityCertificate;

            if (tmpEvent != null)
            {
                var eventArg = new DownloadCertificateAuthorityCertificateEventArgs
                {
                    Tenant = this
                };

                tmpEvent.Invoke(this, eventArg);

                return eventArg.Result;
            }

            return null;
        }

        private OrillaVesselServerConfigurationTenantServerSettings _serverSettings;
        private long _tenantUid;
        /// <summary>
        /// Cache for AllDomainNames. Null means it must be rebuilt, and Update resets it after
        /// merging mailboxes.
        /// </summary>
        private string[] _allDomainNames;
        private ThreadSafeList<OrillaVesselServerConfigurationTenantMailbox> _mailboxes;
        private ThreadSafeList<OrillaVesselServerConfigurationTenantFileExport> _fileExports;
        private bool _enabled;
        private bool _sendSystemInformation;
        private ThreadSafeList<OrillaVesselServerConfigurationTenantFileImport> _fileImports;
        private bool _sendSettingsBackup;
        private bool _sendMailInfoBackup;

        [JsonProperty("serverSettings")]
        public OrillaVesselServerConfigurationTenantServerSettings ServerSettings
        {
            get
            {
                lock (SyncRoot)
                {
                    return _serverSettings;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (ReferenceEquals(_serverSettings, value))
                        return;

                    _serverSettings = value;
                }
                TriggerOnPropertyChanged(nameof(ServerSettings), value);
            }
        }

        [JsonProperty("tenantUid")]
        public long TenantUid
        {
            get
            {
                lock (SyncRoot)
                {
                    return _tenantUid;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (_tenantUid == value)
                        return;

                    _tenantUid = value;
                }
                TriggerOnPropertyChanged(nameof(TenantUid), value);
            }
        }

        /// <summary>
        /// Returns the cached array when present, so the two flags only take effect on the call
        /// that builds the cache. Later calls return the same array whatever flags they pass, until
        /// Update clears it.
        /// </summary>
        public string[] AllDomainNames(
            bool withDnsName = false,
            bool withLocalhost = false)
        {
            lock (SyncRoot)
            {
                if (_allDomainNames != null)
                    return _allDomainNames;
            }

            var hashSet = new HashSet<string>();

            if (withDnsName)
            {
                hashSet.Add(Dns.GetHostName().ToLower());
            }

            if (withLocalhost)
            {
                hashSet.Add("localhost");
            }

            // Mailboxes are snapshotted under the lock, so the slower per-address work below runs
            // without holding SyncRoot.
            OrillaVesselServerConfigurationTenantMailbox[] mailboxes;

            lock (SyncRoot)
            {
                mailboxes = Mailboxes.ToArray();
            }

            foreach (var mailbox in mailboxes)
            {
                // Disabled mailboxes contribute no domains here, unlike HasDomainName, which
                // checks every mailbox.
                if (!mailbox.Enabled)
                    continue;

                foreach (var emailAddress in mailbox.AllEmailAddresses())
                {
                    var domainName = EmailHelpers.GetDomainNameFromEmailAddress(emailAddress);

                    if (!hashSet.Contains(domainName))
                    {
                        hashSet.Add(domainName);
                    }
                }
            }

            // Two callers can both build the set concurrently, and the last one to get here stores
            // its array as the cache.
            lock (SyncRoot)
            {
                _allDomainNames = hashSet.ToArray();

                return _allDomainNames;
            }
        }

        /// <summary>
        /// Normalizes only the argument (trim and invariant lowercase) and compares it exactly with
        /// each domain extracted from mailbox addresses, including disabled mailboxes. A null
        /// argument throws at the Trim call.
        /// </summary>
        public bool HasDomainName(string domainName)
        {
            domainName = domainName.Trim().ToLowerInvariant();

            OrillaVesselServerConfigurationTenantMailbox[] mailboxes;

            lock (SyncRoot)
            {
                mailboxes = Mailboxes.ToArray();
            }

            foreach (var mailbox in mailboxes)
            {
                foreach (var emailAddress in mailbox.AllEmailAddresses())
                {
                    var domainNameFromEmail = EmailHelpers.GetDomainNameFromEmailAddress(emailAddress);

                    if (domainNameFromEmail == domainName)
                        return true;
                }
            }

            return false;
        }

        [JsonProperty("mailboxes")]
        public ThreadSafeList<OrillaVesselServerConfigurationTenantMailbox> Mailboxes
        {
            get
            {
                lock (SyncRoot)
                {
                    return _mailboxes;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (ReferenceEquals(_mailboxes, value))
                        return;

                    _mailboxes = value;
                }
                TriggerOnPropertyChanged(nameof(Mailboxes), value);
            }
        }

        [JsonProperty("fileExports")]
        public ThreadSafeList<OrillaVesselServerConfigurationTenantFileExport> FileExports
        {
            get
            {
                lock (SyncRoot)
                {
                    return _fileExports;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (ReferenceEquals(_fileExports, value))
                        return;

                    _fileExports = value;
                }
                TriggerOnPropertyChanged(nameof(FileExports), value);
            }
        }

        [JsonProperty("fileImports")]
        public ThreadSafeList<OrillaVesselServerConfigurationTenantFileImport> FileImports
        {
            get
            {
                lock (SyncRoot)
                {
                    return _fileImports;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (ReferenceEquals(_fileImports, value))
                        return;

                    _fileImports = value;
                }
                TriggerOnPropertyChanged(nameof(FileImports), value);
            }
        }

        [JsonProperty("enabled")]
        public bool Enabled
        {
            get
            {
                lock (SyncRoot)
                {
                    return _enabled;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (_enabled == value)
                        return;

                    _enabled = value;
                }
                TriggerOnPropertyChanged(nameof(Enabled), value);
            }
        }

        [JsonProperty("sendSystemInformation")]
        public bool SendSystemInformation
        {
            get
            {
                lock (SyncRoot)
                {
                    return _sendSystemInformation;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (_sendSystemInformation == value)
                        return;

                    _sendSystemInformation = value;
                    // This setter and the two below raise the notification while still holding
                    // SyncRoot, whereas the other setters release it first.
                    TriggerOnPropertyChanged(nameof(SendSystemInformation), value);
                }
            }
        }

        [JsonProperty("sendSettingsBackup")]
        public bool SendSettingsBackup
        {
            get
            {
                lock (SyncRoot)
                {
                    return _sendSettingsBackup;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (_sendSettingsBackup == value)
                        return;

                    _sendSettingsBackup = value;
                    TriggerOnPropertyChanged(nameof(SendSettingsBackup), value);
                }
            }
        }

        [JsonProperty("sendMailInfoBackup")]
        public bool SendMailInfoBackup
        {
            get
            {
                lock (SyncRoot)
                {
                    return _sendMailInfoBackup;
                }
            }
            set
            {
                lock (SyncRoot)
                {
                    if (_sendMailInfoBackup == value)
                        return;

                    _sendMailInfoBackup = value;
                    TriggerOnPropertyChanged(nameof(SendMailInfoBackup), value);
                }
            }
        }

        /// <summary>
        /// Server settings receive this tenant as a back reference. All three lists start empty so
        /// merges and lookups can run on a new instance.
        /// </summary>
        public OrillaVesselServerConfigurationTenant()
        {
            _serverSettings = new OrillaVesselServerConfigurationTenantServerSettings(this);
            _mailboxes = new ThreadSafeList<OrillaVesselServerConfigurationTenantMailbox>();
            _fileExports = new ThreadSafeList<OrillaVesselServerConfigurationTenantFileExport>();
            _fileImports = new ThreadSafeList<OrillaVesselServerConfigurationTenantFileImport>();
        }

        /// <summary>
        /// Any failure, whether the file is missing, unreadable or holds bad JSON, yields null, so
        /// callers must check for null and cannot tell the causes apart.
        /// </summary>
        public static OrillaVesselServerConfigurationTenant FromFile(string fileName)
        {
            try
            {
                return FromJson(System.IO.File.ReadAllText(fileName, Encoding.UTF8));
            }
            catch
            {
                return null;
            }
        }

        public void ToFile(string fileName)
        {
            // new UTF8Encoding(false) writes the file without a byte order mark. FromFile reads it
            // back as UTF-8.
            System.IO.File.WriteAllText(fileName, this.ToJson(true), new UTF8Encoding(false));
        }

        public static OrillaVesselServerConfigurationTenant FromJson(string json)
        {
            try
            {
                return json.FromJson<OrillaVesselServerConfigurationTenant>();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Merging an instance into itself is skipped outright. For another tenant, scalars are
        /// copied under the lock, then settings and lists are merged one by one.
        /// </summary>
        public override void Update(EntityBase entity)
        {
            if (ReferenceEquals(entity, this))
                return;

            if (entity is OrillaVesselServerConfigurationTenant foundEntity)
            {
                lock (SyncRoot)
                {
                    TenantUid = foundEntity.TenantUid;
                    Enabled = foundEntity.Enabled;
                    SendSystemInformation = foundEntity.SendSystemInformation;
                    SendSettingsBackup = foundEntity.SendSettingsBackup;
                    SendMailInfoBackup = foundEntity.SendMailInfoBackup;
                }

                ServerSettings.Update(foundEntity.ServerSettings);

                base.Update(entity);
                
                if (Mailboxes == null)
                    Mailboxes = new ThreadSafeList<OrillaVesselServerConfigurationTenantMailbox>();

                lock (Mailboxes.SyncRoot)
                {
                    // A mailbox is treated as the same when its MailboxUid matches or its primary
                    // account address compares equal. An incoming entry whose uid changed but
                    // whose primary address did not is therefore updated in place rather than
                    // added.
                    Mailboxes.Update(foundEntity.Mailboxes, (item1, item2) => item1.MailboxUid == item2.MailboxUid || item1.PrimaryAccount.EmailAddressesAreEqual(item2.PrimaryAccount), (itemToUpdate, newValues) => itemToUpdate.Update(newValues), false);
                }

                lock (SyncRoot)
                {
                    // Mailboxes may have gained, lost or changed addresses, so the domain cache is
                    // dropped and rebuilt on the next AllDomainNames call.
                    _allDomainNames = null;
                }

                if (FileExports == null)
                    FileExports = new ThreadSafeList<OrillaVesselServerConfigurationTenantFileExport>();

                // File exports and imports are paired by Id and passed false as the final flag, as
                // the mailboxes are, whereas terminal profiles are merged with true.
                FileExports.Update(foundEntity.FileExports, (item1, item2) => item1.Id == item2.Id, (itemToUpdate, newValues) => itemToUpdate.Update(newValues), false);
                
                if (FileImports == null)
                    FileImports = new ThreadSafeList<OrillaVesselServerConfigurationTenantFileImport>();

                FileImports.Update(foundEntity.FileImports, (item1, item2) => item1.Id == item2.Id, (itemToUpdate, newValues) => itemToUpdate.Update(newValues), false);
            }

            base.Update(entity);
        }

        /// <summary>
        /// Hashes the string username, underscore, password, underscore, and the clientsettings
        /// endpoint URL built from the configured base URL. Changing any of the three changes the
        /// resulting bytes.
        /// </summary>
        internal byte[] GetSha256HashCodeBytes()
        {
            var fullUrl = OrillaConfigurationUrlHelper.GetEndPointUrl("clientsettings", ServerSettings?.Settings?.BaseUrl);

            return HashHelper.GetSha256BytesOfString(string.Format("{0}_{1}_{2}", ServerSettings.Settings.Username, ServerSettings.Settings.Password, fullUrl), null);
        }

        /// <summary>
        /// Returns the settings hash bytes followed by the UTF-8 JSON of the machine authentication
        /// information, with the local IP of the given endpoint filled in first.
        /// </summary>
        internal byte[] GetSha256HashCodeBytesAndMachineInformation(EndPoint localEndPoint)
        {
            var sha256HashCode = GetSha256HashCodeBytes().ToList();
            var machineAuthenticationInfo = MachineAuthenticationInformationHelper.GetMachineAuthenticationInformation();

            machineAuthenticationInfo.LocalIpAddress = GetLocalIpFromEndpoint(localEndPoint);

            sha256HashCode.AddRange(Encoding.UTF8.GetBytes(machineAuthenticationInfo.ToJson(false)));

            return sha256HashCode.ToArray();
        }

        private string GetLocalIpFromEndpoint(
            EndPoint endPoint)
        {
            try
            {
                if (endPoint != null)
                {
                    if (endPoint.AddressFamily == AddressFamily.InterNetwork || endPoint.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        return ((IPEndPoint)endPoint).Address.ToString();
                    }
                }
            }
            catch { }

            return "";
        }

        /// <summary>
        /// Returns the first mailbox with any address matching. With sanitizeFilename set, each
        /// known address is first passed through SanitizeFileName, so an address recovered from a
        /// file name can still be matched.
        /// </summary>
        public bool TryFindMailbox(string address, out OrillaVesselServerConfigurationTenantMailbox foundMailbox, bool sanitizeFilename = false)
        {
            foreach (var mailbox in Mailboxes.ToThreadSafeEnumerable())
            {
                foreach (var knownAddress in mailbox.AllEmailAddresses())
                {
                    if ((!sanitizeFilename && knownAddress.EmailAddressesAreEqual(address)) || (sanitizeFilename && SecurityHelper.SanitizeFileName(knownAddress, true).EmailAddressesAreEqual(address)))
                    {
                        foundMailbox = mailbox;

                        return true;
                    }
                }
            }

            foundMailbox = null;

            return false;
        }

        /// <summary>
        /// Only raises the event, passing the force flag. With no subscriber nothing is fetched, so
        /// callers can use OnUpdateConfigurationAssigned to find out whether a handler exists.
        /// </summary>
        internal void FetchConfigIfNeeded(bool force)
        {
            var tmpEvent = OnUpdateConfiguration;

            if (tmpEvent != null)
            {
                var eventArg = new OnUpdateVesselTenantConfigurationEventArgs(this, force);

                tmpEvent.Invoke(this, eventArg);
            }
        }

        public bool OnUpdateConfigurationAssigned()
        {
            var tmpEvent = OnUpdateConfiguration;

            return tmpEvent != null;
        }

        /// <summary>
        /// Returns true at the first mailbox reporting a messaging limit, and false for an empty
        /// list.
        /// </summary>
        public bool HasMessagingLimitedMailboxes()
        {
            foreach (var entry in _mailboxes)
            {
                if (entry.HasMessagingLimit())
                    return true;
            }

            return false;
        }
    }

    #endregion Orilla Server Tenant Configuration Tenant
}
