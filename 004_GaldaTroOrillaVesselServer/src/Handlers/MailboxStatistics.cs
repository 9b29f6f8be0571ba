/*
 * Plain data holders for mailbox statistics. MailboxStatistics owns a list that is created with
 * the object, and callers add MailboxInfo entries to it. Each entry pairs a configured tenant
 * mailbox with its message counts, its size and whether its inbox folder exists.
 */
using System.Collections.Generic;

using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    public class MailboxStatistics
    {
        /// <summary>
        /// The property is get-only but the collection can be changed: callers add to it rather
        /// than replace it.
        /// </summary>
        public ICollection<MailboxInfo> MailboxInfos => _mailboxInfos;

        private readonly ICollection<MailboxInfo> _mailboxInfos = new List<MailboxInfo>();
    }

    public class MailboxInfo
    {
        public OrillaVesselServerConfigurationTenantMailbox Mailbox { get; set; }
        public bool InboxFolderExists { get; set; }
        public int NumberOfMessages { get; set; }
        public int NumberOfUnreadMessages { get; set; }
        public int NumberOfFlaggedMessages { get; set; }
        public long MailboxSize { get; set; }
    }
}
