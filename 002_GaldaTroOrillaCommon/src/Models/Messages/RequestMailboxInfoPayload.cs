/*
 * Asks for one tenant mailbox's info; ModifiedSince is nullable, so it may be absent.
 */
using System;

namespace GaldaTro.Orilla.Common.Models.Messages
{
    public class RequestMailboxInfoPayload
    {
        public long TenantUid { get; set; }

        public long MailboxUid { get; set; }

        public DateTime? ModifiedSince { get; set; }
    }
}
