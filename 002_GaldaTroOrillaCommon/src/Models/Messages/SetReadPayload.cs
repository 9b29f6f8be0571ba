/*
 * Extends MailboxMessagePayload with a Read boolean for the message it identifies.
 */
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Common.Models.Messages
{
    public class SetReadPayload : MailboxMessagePayload
    {
        public bool Read { get; set; }
    }
}
