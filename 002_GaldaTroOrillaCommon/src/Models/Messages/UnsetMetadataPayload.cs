/*
 * Extends MailboxMessagePayload with a single metadata Key and no value.
 */
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Common.Models.Messages
{
    public class UnsetMetadataPayload : MailboxMessagePayload
    {
        public string Key { get; set; }
    }
}
