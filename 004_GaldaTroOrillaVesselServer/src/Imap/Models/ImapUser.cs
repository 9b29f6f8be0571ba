/*
 * Wraps the tenant and mailbox configuration for an IMAP user and derives its credentials, ids and
 * folder paths from them. Each accessor throws InvalidOperationException when the object it reads
 * is null, and the folder and message-info methods go through TenantUid and MailboxUid, so they
 * throw the same way. GetMailFilePath maps a message to its file by the machine folder the message
 * records.
 */
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Vessel.Server.Handlers;
using GaldaTro.Orilla.Vessel.Server.Imap.Enums;
using System;
using System.Collections.Generic;

namespace GaldaTro.Orilla.Vessel.Server.Imap.Models
{
    public class ImapUser
    {
        public ImapUser(OrillaVesselServerConfigurationTenant tenant, OrillaVesselServerConfigurationTenantMailbox mailbox)
        {
            this.Tenant = tenant;
            this.Mailbox = mailbox;
        }

        public OrillaVesselServerConfigurationTenant Tenant { get; private set; }
        public OrillaVesselServerConfigurationTenantMailbox Mailbox { get; private set; }

        public string Username
        {
            get
            {
                if (this.Mailbox == null)
                {
                    throw new InvalidOperationException("No Mailbox was found in ImapUser");
                }

                return this.Mailbox.PrimaryAccount;
            }
        }

        public string Password
        {
            get
            {
                if (this.Mailbox == null)
                {
                    throw new InvalidOperationException("No Mailbox was found in ImapUser");
                }

                return this.Mailbox.Password;
            }
        }

        public long MailboxUid
        {
            get
            {
                if (this.Mailbox == null)
                {
                    throw new InvalidOperationException("No Mailbox was found in ImapUser");
                }

                return Mailbox.MailboxUid;
            }
        }

        public long TenantUid
        {
            get
            {
                if (this.Tenant == null)
                {
                    throw new InvalidOperationException("No Tenant was found in ImapUser");
                }

                return Tenant.TenantUid;
            }
        }

        public string GetInboxFolder()
        {
            return OrillaFileSystemHelpers.GetOrillaVesselTenantInboxFolder(this.TenantUid, this.MailboxUid);
        }

        public string GetBackupFolder()
        {
            // The backup folder depends on the tenant only, so it needs a Tenant but no Mailbox.
            return OrillaFileSystemHelpers.GetOrillaVesselTenantBackupFolder(this.TenantUid);
        }

        public string GetImapFolder()
        {
            return OrillaFileSystemHelpers.GetOrillaVesselTenantImapFolder(this.TenantUid, this.MailboxUid);
        }

        public IEnumerable<MessageInfo> GetInboxMessageInfos()
        {
            return new MessageInfos().GetMessageInfos(this.TenantUid, this.MailboxUid);
        }

        /// <summary>
        /// Resolves folders through the user argument, not this instance, with the same mapping as
        /// MailMessage.GetFullFilePath.
        /// </summary>
        public string GetMailFilePath(ImapUser user, MailMessage message)
        {
            var machineFolder = message.GetMachineFolder();
            switch (machineFolder)
            {
                case ImapMachineFolder.Inbox:
                    // Inbox files get ".content.msg" and Imap files ".eml" appended to FileName,
                    // joined with a backslash: FileName "abc" in Imap gives "<imap
                    // folder>\abc.eml".
                    return user.GetInboxFolder() + @"\" + message.FileName + ".content.msg";

                case ImapMachineFolder.Imap:
                    return user.GetImapFolder() + @"\" + message.FileName + ".eml";

                default:
                    // Any other machine folder value throws, so the message must have one of the
                    // two set.
                    throw new ArgumentOutOfRangeException("Couldn't find MachineFolder [" + machineFolder.ToString() + "]");
            }
        }
    }
}
