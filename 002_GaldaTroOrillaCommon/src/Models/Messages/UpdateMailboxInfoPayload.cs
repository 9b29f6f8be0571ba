/*
 * Carries MessageInfo entries for one mailbox, stamped with a timestamp.
 */
using System;

namespace GaldaTro.Orilla.Common.Models.Messages
{
    public class UpdateMailboxInfoPayload
    {
        public long MailboxUid { get; set; }

        public MessageInfo[] MessageInfos { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
