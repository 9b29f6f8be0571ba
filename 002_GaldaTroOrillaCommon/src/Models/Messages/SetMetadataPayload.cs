/*
 * Extends MailboxMessagePayload with one metadata Key and Value pair for the message it
 * identifies.
 */
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Common.Models.Messages
{
    public class SetMetadataPayload : MailboxMessagePayload
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
