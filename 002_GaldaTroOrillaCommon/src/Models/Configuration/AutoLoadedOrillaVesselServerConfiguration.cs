/*
 * Resolves domain names and folder names against a configuration that loads itself when
 * constructed. Each lookup checks only the single Tenant held by the base configuration, or that
 * tenant's Mailboxes. The match comes back through an out parameter, which is null whenever the
 * method returns false.
 */
using FrameworkClasses.Helpers;
using Newtonsoft.Json;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.EventArgs;
using GaldaTro.Orilla.Common.Models.Statistics;

namespace GaldaTro.Orilla.Common.Models.Configuration
{
    public class AutoLoadedOrillaVesselServerConfiguration : OrillaVesselServerConfiguration
    {
        /// <summary>
        /// Load runs inside the constructor, so every lookup below works on loaded data without a
        /// separate setup call.
        /// </summary>
        public AutoLoadedOrillaVesselServerConfiguration()
        {
            Load();
        }

        public bool HasTenantWithDomainName(string domainNameToFind, out OrillaVesselServerConfigurationTenant foundTenant)
        {
            if (this.Tenant != null)
            {
                foreach (var tenantDomainName in this.Tenant.AllDomainNames(false, false))
                {
                    // Both sides are trimmed and lowercased with the invariant culture, so "
                    // Example.COM " matches "example.com".
                    if (tenantDomainName.Trim().ToLowerInvariant() == domainNameToFind.Trim().ToLowerInvariant())
                    {
                        foundTenant = this.Tenant;
                        return true;
                    }
                }
            }

            foundTenant = null;
            return false;
        }

        public bool FindTenantByFolderName(string folderName, out OrillaVesselServerConfigurationTenant foundTenant)
        {
            long tenantUid;

            // The prefix is eight characters long, so "tenant_#42" yields 42. "tenant_#" alone
            // fails the length check, and "tenant_#abc" fails the parse.
            if (folderName.StartsWith("tenant_#") && folderName.Length > 8 && long.TryParse(folderName.Substring(8), out tenantUid))
            {
                if (this.Tenant != null && this.Tenant.TenantUid == tenantUid)
                {
                    foundTenant = this.Tenant;
                    return true;
                }
            }

            foundTenant = null;
            return false;
        }

        public bool FindMailboxByInboxFolderName(string folderName, out OrillaVesselServerConfigurationTenantMailbox foundMailbox)
        {
            if (this.Tenant?.Mailboxes == null)
            {
                foundMailbox = null;
                return false;
            }

            long mailboxUid;

            // The prefix is seven characters long, so "inbox_#7" yields 7, and the first mailbox
            // with that MailboxUid wins.
            if (folderName.StartsWith("inbox_#") && folderName.Length > 7 && long.TryParse(folderName.Substring(7), out mailboxUid))
            {
                foreach (var mailboxItem in this.Tenant.Mailboxes)
                {
                    if (mailboxItem.MailboxUid == mailboxUid)
                    {
                        foundMailbox = mailboxItem;
                        return true;
                    }
                }
            }

            foundMailbox = null;
            return false;
        }
    }
}
