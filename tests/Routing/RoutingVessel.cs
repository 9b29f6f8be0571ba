using System.Linq;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Tests.Server;

namespace GaldaTro.Orilla.Tests.Routing
{
    /// <summary>
    /// A server whose mailboxes cover the routing rules: alice and bob send internal copies to
    /// shore, carol may only send internally, dave has out-queue priority settings.
    /// </summary>
    public class RoutingVessel : TestVessel
    {
        public const string Carol = "carol@ship.example";

        public const string Dave = "dave@ship.example";

        public RoutingVessel() : base(tenant =>
        {
            tenant.Mailboxes.ToList().ForEach(mailbox => mailbox.SendInternalCopyToShore = true);
            tenant.Mailboxes.Add(new OrillaVesselServerConfigurationTenantMailbox { MailboxUid = 3, Name = "Carol", PrimaryAccount = Carol, Password = Password, Enabled = true, InternalSendingOnly = true, InternalByPassAllowed = true });
            tenant.Mailboxes.Add(new OrillaVesselServerConfigurationTenantMailbox { MailboxUid = 4, Name = "Dave", PrimaryAccount = Dave, Password = Password, Enabled = true, OutboundPrioritySettings = new OrillaVesselServerConfigurationTenantMailboxPrioritySettings { priority_maximum_size = 5000, use_message_priority = true } });
        })
        {
        }
    }
}
