/*
 * Holds the vessel server's configuration (news items, about info, its single tenant and the
 * logging flag) and persists it as JSON with a backup copy. It also answers the mail server's
 * account questions: finding mailboxes by address or folder-style name, checking plain and
 * CRAM-MD5 logins, and deciding whether a sender may deliver to a recipient. All lookups go
 * through the one Tenant and its Mailboxes, so with Tenant null every lookup fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using System.IO;
using FrameworkClasses.Helpers;
using System.IO.Compression;
using System.Security.Cryptography;
using AsyncSocketHandlerLib.Configuration;
using Newtonsoft.Json;
using GaldaTro.Orilla.Common.Helpers;
using FrameworkClasses.Containers;

namespace GaldaTro.Orilla.Common.Models.Configuration
{
    public class OrillaVesselServerConfiguration : EntityBase, ILoggingConfiguration
    {
        protected const string FileName = "GaldaTro.Orilla.Vessel.Server.Configuration.json";
        /// <summary>
        /// Resolved once when the type is first used; Save always writes here, while Load may also
        /// read from the application root.
        /// </summary>
        static readonly string FileFolder = OrillaFileSystemHelpers.GetOrillaVesselRootFolder();

        /// <summary>
        /// Starts with logging on, an empty news list and empty about info; Tenant stays null until
        /// a configuration is loaded.
        /// </summary>
        public OrillaVesselServerConfiguration()
        {
            _loggingEnabled = true;
            _settingsType = "Orilla Client Settings";

            NewsItems = new ThreadSafeList<OrillaVesselServerConfigurationNewsItem>();
            _aboutInfo = new OrillaVesselServerConfigurationAboutInfo();
        }

        /// <summary>
        /// Tries the file in the vessel root folder, falling back to the application root when it
        /// is missing. If that file cannot be loaded, its .bak copy is tried next. Any successful
        /// load is saved at once, which writes the vessel root copy and refreshes the backup.
        /// </summary>
        public void Load()
        {
            string filename = Path.Combine(FileFolder, FileName);

            if (!File.Exists(filename))
            {
                filename = Path.Combine(EnvironmentHelper.GetApplicationRootDirectory(), FileName);
            }

            var filenameBak = filename + ".bak";

            if (LoadFile(filename))
            {
                Save();
                return;
            }

            if (LoadFile(filenameBak))
            {
                Save();
            }

        }

        /// <summary>
        /// True only when the file exists, parses and is not null; parse failures are swallowed so
        /// Load can move on to the backup.
        /// </summary>
        private bool LoadFile(string fileLocation)
        {
            if (File.Exists(fileLocation))
            {
                try
                {
                    OrillaVesselServerConfiguration configEntity = File.ReadAllText(fileLocation, Encoding.UTF8).FromJson<OrillaVesselServerConfiguration>();
                    if (configEntity != null)
                    {
                        Update(configEntity);
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// The .bak copy is overwritten only after the freshly written main file reads back as a
        /// valid configuration, so a broken write never replaces the last good backup.
        /// </summary>
        public void Save()
        {
            string filename = Path.Combine(FileFolder, FileName);

            SerializationHelpers.ToJsonFile(this, filename, true);

            if (IsLoadable(filename))
            {
                var filenameBak = filename + ".bak";
                SerializationHelpers.ToJsonFile(this, filenameBak, true);
            }
        }

        private bool IsLoadable(string fileLocation)
        {
            if (File.Exists(fileLocation))
            {
                try
                {
                    OrillaVesselServerConfiguration configEntity = File.ReadAllText(fileLocation, Encoding.UTF8).FromJson<OrillaVesselServerConfiguration>();
                    if (configEntity != null)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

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

        [JsonProperty("newsItems")]
        public ThreadSafeList<OrillaVesselServerConfigurationNewsItem> NewsItems { get; set; }

        [JsonProperty("aboutInfo")]
        public OrillaVesselServerConfigurationAboutInfo AboutInfo
        {
            get { lock (SyncRoot) { return _aboutInfo; } }
            set
            {
                lock (SyncRoot)
                {
                    if (ReferenceEquals(_aboutInfo, value))
                        return;
                    _aboutInfo = value;
                }
                TriggerOnPropertyChanged("AboutInfo", value);
            }
        }

        [JsonProperty("tenant")]
        public OrillaVesselServerConfigurationTenant Tenant
        {
            get { lock (SyncRoot) { return _tenant; } }
            set
            {
                lock (SyncRoot)
                {
                    if (ReferenceEquals(_tenant, value))
                        return;
                    _tenant = value;
                }
                TriggerOnPropertyChanged("Tenant", value);
            }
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
        /// LoggingEnabled and SettingsType are assigned through their setters, which take SyncRoot
        /// again; the lock is re-entrant for the same thread, and change events fire while it is
        /// held.
        /// </summary>
        public override void Update(EntityBase entity)
        {
            if (entity is OrillaVesselServerConfiguration ent)
            {
                lock (SyncRoot)
                {
                    LoggingEnabled = ent.LoggingEnabled;
                    SettingsType = ent.SettingsType;
                }
                // News items are matched by Id and updated in place through the list's Update.
                NewsItems.Update(ent.NewsItems, (item1, item2) => {
                    return item1.Id == item2.Id;
                }, (itemToUpdate, newValues) => {
                    itemToUpdate.Update(newValues);
                }, false);

                AboutInfo.Update(ent.AboutInfo);
                // A null incoming Tenant clears the local one. Otherwise the first tenant is
                // adopted as the same instance, and later ones are merged into the existing
                // object, keeping references held elsewhere valid.
                if (ent.Tenant == null)
                    Tenant = null;
                else
                {
                    if (Tenant == null)
                        Tenant = ent.Tenant;
                    else
                        Tenant.Update(ent.Tenant);
                }
            }

            base.Update(entity);
        }

        /// <summary>
        /// With sanitizeFilename, the mailbox address is lowercased and passed through
        /// SecurityHelper.SanitizeFileName before it is compared with the lowercased username, so a
        /// folder-style name can be matched. Otherwise the comparison only ignores case. The first
        /// mailbox with a matching address wins.
        /// </summary>
        public bool TryFindMailboxBySearchString(string username, out OrillaVesselServerConfigurationTenantMailbox userMailbox, out OrillaVesselServerConfigurationTenant tenant, bool sanitizeFilename = false)
        {
            if (Tenant != null)
            {
                foreach (OrillaVesselServerConfigurationTenantMailbox mailbox in Tenant.Mailboxes.ToThreadSafeEnumerable())
                {
                    foreach (string mailboxemailaddress in mailbox.AllEmailAddresses())
                    {
                        if (IsUsernameMailboxEmail(username, mailboxemailaddress, sanitizeFilename))
                        {
                            tenant = Tenant;
                            userMailbox = mailbox;
                            return true;
                        }
                    }
                }
            }
            tenant = null;
            userMailbox = null;
            return false;
        }

        private bool IsUsernameMailboxEmail(string username, string mailboxemailaddress, bool sanitizeFilename)
        {
            if (sanitizeFilename)
            {
                if (SecurityHelper.SanitizeFileName(mailboxemailaddress.ToLowerInvariant(), true) == username.ToLowerInvariant())
                {
                    return true;
                }
            }
            else
            {
                if (username.ToLowerInvariant() == mailboxemailaddress.ToLowerInvariant())
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Collects every mailbox whose account name or alias matches address and returns true when
        /// at least one matches. foundMailboxes is never null and is empty when nothing matches.
        /// </summary>
        public bool FindAccount(string address, out OrillaVesselServerConfigurationTenant tenant, out OrillaVesselServerConfigurationTenantMailbox[] foundMailboxes)
        {
            tenant = null;
            List<OrillaVesselServerConfigurationTenantMailbox> candidates = new List<OrillaVesselServerConfigurationTenantMailbox>();

            if (Tenant != null)
            {
                foreach (OrillaVesselServerConfigurationTenantMailbox mailbox in Tenant.Mailboxes.ToThreadSafeEnumerable())
                {
                    if (mailbox.HasAccountNameOrAlias(address))
                    {
                        tenant = Tenant;
                        candidates.Add(mailbox);
                    }
                }
            }


            if (tenant != null)
            {
                foundMailboxes = candidates.ToArray();
                return true;
            }
            foundMailboxes = candidates.ToArray();
            return false;
        }


        /// <summary>
        /// Delegates the search to Tenant.TryFindMailbox and reports Tenant as the owner on
        /// success.
        /// </summary>
        public bool TryFindMailbox(string address, out OrillaVesselServerConfigurationTenant tenant, out OrillaVesselServerConfigurationTenantMailbox userMailbox, bool sanitizeFilename = false)
        {
            if (Tenant != null)
            {
                if (Tenant.TryFindMailbox(address, out userMailbox, sanitizeFilename))
                {
                    tenant = Tenant;
                    return true;
                }
            }
            tenant = null;
            userMailbox = null;
            return false;
        }

        /// <summary>
        /// A null authorizedMailbox falls back to authenticatedMailbox, and when both are null the
        /// sender is anonymous and must authenticate. The sender counts as authenticated when it
        /// acts for a different mailbox than the one it logged in with, or when the recipient is
        /// one of its own addresses. Then name is the mailbox name; otherwise it is the lowercased
        /// recipient address.
        /// </summary>
        public RecipientAllowedSendingPermission GetSendingPermissions(OrillaVesselServerConfigurationTenant userTenant, OrillaVesselServerConfigurationTenantMailbox authenticatedMailbox, OrillaVesselServerConfigurationTenantMailbox authorizedMailbox, string recipientAddress, out string name)
        {
            authorizedMailbox = authorizedMailbox ?? authenticatedMailbox;

            if (authorizedMailbox == null)
            {
                name = "anonymous";
                return RecipientAllowedSendingPermission.NeedsAuthentication;
            }

            // If only authorizedMailbox is given, the references differ and the flag is true, so a
            // null authenticatedMailbox is never dereferenced below.
            bool authenticated = !ReferenceEquals(authenticatedMailbox, authorizedMailbox) || authenticatedMailbox.AllEmailAddresses().ContainsEmailAddress(recipientAddress);

            name = authenticated ? authorizedMailbox.Name : recipientAddress.ToLowerInvariant();

            // Internal delivery is allowed for authenticated senders and for recipients in one of
            // the tenant's own domains. Otherwise, an InternalSendingOnly mailbox sending to a
            // domain the tenant does not own gets DeniedLocalOnly, and any other mailbox gets
            // AllowedExternal.
            if (authenticated || userTenant.HasDomainName(EmailHelpers.GetDomainNameFromEmailAddress(recipientAddress)))
            {
                // Authenticated! OR not with the same userName foldername, and with own domain
                return RecipientAllowedSendingPermission.AllowedInternal;
            }

            // At this point authenticated = false !!!
            if (authenticatedMailbox.InternalSendingOnly)
            {
                return RecipientAllowedSendingPermission.DeniedLocalOnly;
            }
            else
            {
                return RecipientAllowedSendingPermission.AllowedExternal;
            }
        }


        /// <summary>
        /// Recomputes the CRAM-MD5 answer for each mailbox: an HMAC-MD5 keyed with the ASCII
        /// password over the UTF-8 challenge, written as lowercase hex and joined to the primary
        /// account with a space. Expected and received bytes are compared through their Base64
        /// forms, which amounts to a byte-for-byte match, so authenticationResponse must be the
        /// decoded "account digest" bytes. The first matching mailbox wins.
        /// </summary>
        public bool TryFindMailboxByCramMd5Response(string authenticationChallenge, byte[] authenticationResponse, 
            out OrillaVesselServerConfigurationTenant foundTenant, out OrillaVesselServerConfigurationTenantMailbox foundMailbox)
        {
            if (Tenant != null)
            {
                foreach (var mailbox in Tenant.Mailboxes.ToThreadSafeEnumerable())
                {
                    HMACMD5 response = new HMACMD5(Encoding.ASCII.GetBytes(mailbox.Password));
                    var hash = response.ComputeHash(new UTF8Encoding().GetBytes(authenticationChallenge));

                    StringBuilder sb = new StringBuilder();
                    foreach (var hashchar in hash)
                    {
                        // The x02 format writes each byte as two lowercase hex digits, so the
                        // digest is always 32 characters.
                        sb.Append( hashchar.ToString("x02"));
                    }

                    var toCheck = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{mailbox.PrimaryAccount} {sb.ToString()}"));
                    var responseBase64 = Convert.ToBase64String(authenticationResponse);

                    if (toCheck == responseBase64)
                    {
                        foundTenant = Tenant;
                        foundMailbox = mailbox;
                        return true;
                    }
                }
            }
            foundTenant = null;
            foundMailbox = null;
            return false;
        }

        /// <summary>
        /// The first mailbox owning authenticationIdentity decides. Its tenant and mailbox are
        /// returned even when the password is wrong, and the result is a case-sensitive ordinal
        /// comparison of the passwords. No further mailboxes are tried after an address match.
        /// </summary>
        public bool TryFindMailbox(string authenticationIdentity, string clearTextPassword, out OrillaVesselServerConfigurationTenant foundTenant, out OrillaVesselServerConfigurationTenantMailbox foundMailbox)
        {
            if (Tenant != null)
            {
                foreach (OrillaVesselServerConfigurationTenantMailbox mailbox in Tenant.Mailboxes.ToThreadSafeEnumerable())
                {
                    if (mailbox.AllEmailAddresses().ContainsEmailAddress(authenticationIdentity))
                    {
                        foundTenant = Tenant;
                        foundMailbox = mailbox;
                        return mailbox.Password == clearTextPassword;
                    }
                }
            }

            foundTenant = null;
            foundMailbox = null;
            return false;
        }



        private string _settingsType;
        private OrillaVesselServerConfigurationTenant _tenant;
        private bool _loggingEnabled;

        private OrillaVesselServerConfigurationAboutInfo _aboutInfo;
    }
}
