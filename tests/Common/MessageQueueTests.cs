using System.IO;
using GaldaTro.Orilla.Common.Handlers;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.Messages;
using Xunit;

namespace GaldaTro.Orilla.Tests.Common
{
    /// <summary>
    /// The per-tenant JSON message queues exchanged with shore, persisted in the tenant's messages
    /// folder.
    /// </summary>
    public class MessageQueueTests
    {
        public MessageQueueTests()
        {
            DataRoot.Ensure();
        }

        [Fact]
        public void QueuedMessagesArePersistedWithTheirPayloadTypeUntilDequeued()
        {
            var tenant = new OrillaVesselServerConfigurationTenant { TenantUid = 901 };
            var path = Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantMessagesFolder(901), "outqueue.json");

            VesselServerMessageOutQueue.Instance.EnqueueMessage(tenant, new Message { Name = MessageNames.SetRead, Payload = new SetReadPayload { MailboxUid = 11, MessageId = "m1", Read = true } });
            VesselServerMessageOutQueue.Instance.EnqueueMessage(tenant, new Message { Name = MessageNames.SetDeleted, Payload = new SetDeletedPayload { MailboxUid = 11, MessageId = "m2" } });

            // What a restarted server reads back from the file.
            var saved = MessageQueue.Load(path);
            Assert.Equal(2, saved.Items.Count);
            Assert.Equal("m1", Assert.IsType<SetReadPayload>(saved.Items[0].Payload).MessageId);

            Assert.True(VesselServerMessageOutQueue.Instance.TryDequeueMessage(tenant, out var message));
            Assert.Equal(MessageNames.SetRead, message.Name);
            Assert.True(File.Exists(path));
            Assert.True(VesselServerMessageOutQueue.Instance.TryDequeueMessage(tenant, out message));
            Assert.IsType<SetDeletedPayload>(message.Payload);
            Assert.False(File.Exists(path));
            Assert.False(VesselServerMessageOutQueue.Instance.TryDequeueMessage(tenant, out _));
        }

        [Fact]
        public void CorruptQueueFileIsMovedAsideAndYieldsNothing()
        {
            var tenant = new OrillaVesselServerConfigurationTenant { TenantUid = 902 };
            var folder = OrillaFileSystemHelpers.GetOrillaVesselTenantMessagesFolder(902);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "inqueue.json"), "{ \"Items\": [ {");

            Assert.False(VesselServerMessageInQueue.Instance.TryDequeueMessage(tenant, out _));
            Assert.Single(Directory.GetFiles(folder, "inqueue.json.corrupt-*"));
            Assert.False(File.Exists(Path.Combine(folder, "inqueue.json")));
        }
    }
}
