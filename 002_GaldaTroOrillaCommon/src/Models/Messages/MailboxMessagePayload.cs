/*
 * Identifies one message in a mailbox by UID and message ID, with a timestamp; several payload
 * types derive from it.
 */
using GaldaTro.Orilla.Common.Models.Configuration;
using System;

namespace GaldaTro.Orilla.Common.Models.Messages
{
    public class MailboxMessagePayload
    {
        public long  MailboxUid { get; set; }

        public string MessageId { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
