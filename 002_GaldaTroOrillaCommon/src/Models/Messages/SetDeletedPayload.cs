/*
 * Adds no members to MailboxMessagePayload, so only its type tells it apart.
 */
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Common.Models.Messages
{
    public class SetDeletedPayload : MailboxMessagePayload
    {
    }
}
