/*
 * Extends MailboxMessagePayload with a Flagged boolean for the message it identifies.
 */
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Common.Models.Messages
{
    public class SetFlaggedPayload : MailboxMessagePayload
    {
        public bool Flagged { get; set; }
    }
}
