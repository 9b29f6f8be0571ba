using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.FileManifests;
using GaldaTro.Orilla.Tests.Server;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace GaldaTro.Orilla.Tests.Routing
{
    /// <summary>
    /// Mail routing by the running server's mail processor: from the in-queue to a local inbox,
    /// the out-queue, a backup copy or a bounce.
    /// </summary>
    public class RoutingTests : IClassFixture<RoutingVessel>
    {
        private const string Bounce = "Delivery Status Notification (Failure)";
        private readonly RoutingVessel _vessel;

        public RoutingTests(RoutingVessel vessel)
        {
            this._vessel = vessel;
        }

        [Fact]
        public void SubmittedInternalMailReachesTheInboxAndPop3()
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            using (var client = new SmtpClient("127.0.0.1", (int)this._vessel.Tenant.ServerSettings.VesselServer.SmtpServer.Port) { EnableSsl = true, Credentials = new NetworkCredential(RoutingVessel.Dave, TestVessel.Password) })
            {
                client.Send(RoutingVessel.Dave, RoutingVessel.Carol, "Noon report", "Position 12N 45E");
            }

            Assert.NotNull(this.WaitForManifest(this.Inbox(3), "Noon report"));
            using (var pop3 = new Pop3Client())
            {
                pop3.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
                pop3.Connect("127.0.0.1", (int)this._vessel.Tenant.ServerSettings.VesselServer.Pop3Server.Port, SecureSocketOptions.StartTls);
                pop3.Authenticate(RoutingVessel.Carol, TestVessel.Password);
                var message = pop3.GetMessage(Enumerable.Range(0, pop3.Count).Single(i => pop3.GetMessageHeaders(i)[HeaderId.Subject] == "Noon report"));
                Assert.Contains("Position 12N 45E", message.TextBody);
                pop3.Disconnect(true);
            }
        }

        [Theory]
        [InlineData(TestVessel.Bob, 100, MailPriority.Normal, OutQueue.Priority)]
        [InlineData(TestVessel.Bob, 250000, MailPriority.Normal, OutQueue.Normal)]
        [InlineData(RoutingVessel.Dave, 100, MailPriority.Normal, OutQueue.Priority)]
        [InlineData(RoutingVessel.Dave, 6000, MailPriority.Normal, OutQueue.Normal)]
        [InlineData(RoutingVessel.Dave, 100, MailPriority.Low, OutQueue.Normal)]
        public void ExternalMailGoesToTheOutQueueBySizeAndPriority(string sender, int size, MailPriority priority, string expectedQueue)
        {
            string subject = $"Order {sender} {size} {priority}";
            this.Send(sender, "office@shore.example", subject, string.Concat(Enumerable.Repeat("Provisions, fuel and water as ordered.\r\n", size / 40)), priority);

            var manifest = this.WaitForManifest(Path.Combine(this.OutQueueFolder(), expectedQueue), subject);
            Assert.NotNull(manifest);
            Assert.False(manifest.Inbound || manifest.IsBackup);
            Assert.Equal(new[] { "office@shore.example" }, manifest.Recipients);
        }

        [Fact]
        public void InternalMailLeavesABackupCopyOfSenderAndRecipient()
        {
            this.Send(TestVessel.Alice, TestVessel.Bob, "Crew list", "12 persons on board", MailPriority.Normal);

            var delivered = this.WaitForManifest(this.Inbox(2), "Crew list");
            Assert.True(delivered.Inbound);
            Assert.Equal(TestVessel.Bob, delivered.MailboxAddress);
            string normalQueue = Path.Combine(this.OutQueueFolder(), OutQueue.Normal);
            Assert.True(TestVessel.WaitFor(() => FindManifests(normalQueue, "Crew list").Length == 2, 5));
            var copies = FindManifests(normalQueue, "Crew list");
            Assert.All(copies, copy => Assert.True(copy.Value.IsBackup && File.Exists(copy.Key.Substring(0, copy.Key.Length - ".manifest.json".Length))));
            Assert.Contains(copies, copy => copy.Value.MailboxAddress == TestVessel.Alice && !copy.Value.Inbound);
            // the recipient's copy keeps the name of the file in the inbox
            string inboxFile = Path.GetFileName(FindManifests(this.Inbox(2), "Crew list").Single().Key);
            Assert.Contains(copies, copy => copy.Value.MailboxAddress == TestVessel.Bob && copy.Value.Inbound && Path.GetFileName(copy.Key) == inboxFile);
        }

        [Fact]
        public void MailToTwoBypassMailboxesAndAnOutsideAddressReachesEach()
        {
            this.Send(TestVessel.Alice, $"{TestVessel.Bob},{RoutingVessel.Carol},purser@shore.example", "Port call", "Pilot at 0600", MailPriority.Normal);

            Assert.NotNull(this.WaitForManifest(this.Inbox(2), "Port call"));
            Assert.NotNull(this.WaitForManifest(this.Inbox(3), "Port call"));
            Assert.True(TestVessel.WaitFor(() => FindManifests(this.OutQueueFolder(), "Port call").Any(found => !found.Value.IsBackup), 5));
            Assert.Equal(new[] { "purser@shore.example" }, FindManifests(this.OutQueueFolder(), "Port call").Single(found => !found.Value.IsBackup).Value.Recipients);
        }

        [Fact]
        public void InternalOnlySenderWritingToNoMailboxGetsABounceInItsInbox()
        {
            // an external domain is refused at RCPT already; an address of the ship's own domain
            // that no mailbox holds passes and would leave the ship unless the mail processor stops it
            this.Send(RoutingVessel.Carol, "nobody@ship.example", "Shopping list", "Coffee", MailPriority.Normal);

            var bounce = this.WaitForManifest(this.Inbox(3), Bounce);
            Assert.NotNull(bounce);
            Assert.True(bounce.Inbound && bounce.IsUndeliverableMsg);
            Assert.Equal(new[] { RoutingVessel.Carol }, bounce.Recipients);
            Assert.Empty(FindManifests(this.OutQueueFolder(), "Shopping list"));
            Assert.True(TestVessel.WaitFor(() => FindManifests(OrillaFileSystemHelpers.GetOrillaVesselTenantInQueueFolder(this._vessel.TenantUid), "Shopping list").Length == 0, 5));
        }

        [Fact]
        public void IncomingMailForAnUnknownMailboxIsBouncedToTheSender()
        {
            // written into the in-queue as the shore session writes mail from shore
            var manifest = new MessageFileManifest { Inbound = true, MailboxAddress = "ghost@ship.example", SenderAddress = "office@shore.example", Recipients = new[] { "ghost@ship.example" }, Subject = "Weather routing" };
            string content = this.WriteToInQueue(manifest);
            File.WriteAllText(content + ".manifest.json", SerializationHelpers.ToJson(manifest));

            Assert.True(TestVessel.WaitFor(() => FindManifests(this.OutQueueFolder(), Bounce).Any(b => b.Value.Recipients[0] == "office@shore.example"), 5));
            var bounce = FindManifests(this.OutQueueFolder(), Bounce).Single(b => b.Value.Recipients[0] == "office@shore.example").Value;
            Assert.False(bounce.Inbound);
            Assert.True(bounce.IsUndeliverableMsg);
            Assert.False(File.Exists(content) || File.Exists(content + ".manifest.json"));
        }

        private string Inbox(long mailboxUid)
        {
            return OrillaFileSystemHelpers.GetOrillaVesselTenantInboxFolder(this._vessel.TenantUid, mailboxUid);
        }

        private string OutQueueFolder()
        {
            return OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueFolder(this._vessel.TenantUid);
        }

        private void Send(string sender, string recipients, string subject, string body, MailPriority priority)
        {
            using (var client = new SmtpClient("127.0.0.1", (int)this._vessel.Tenant.ServerSettings.VesselServer.SmtpServer.Port) { Credentials = new NetworkCredential(sender, TestVessel.Password) })
            {
                client.Send(new MailMessage(sender, recipients, subject, body) { Priority = priority });
            }
        }

        /// <summary>
        /// Writes the message of the manifest into the in-queue and gives the content file's path;
        /// the caller writes the manifest beside it.
        /// </summary>
        private string WriteToInQueue(MessageFileManifest manifest)
        {
            var message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(manifest.SenderAddress));
            message.To.Add(MailboxAddress.Parse(manifest.Recipients[0]));
            message.Subject = manifest.Subject;
            message.Body = new TextPart("plain") { Text = "Storm ahead" };
            manifest.MessageId = message.MessageId;
            string content = Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantInQueueFolder(this._vessel.TenantUid), OrillaEmailHelpers.CreateNewMessageInstanceId() + ".content.msg");
            Directory.CreateDirectory(Path.GetDirectoryName(content));
            message.WriteTo(content);
            return content;
        }

        /// <summary>
        /// Waits a few seconds for the manifest with the given subject in the folder.
        /// </summary>
        private MessageFileManifest WaitForManifest(string folder, string subject)
        {
            TestVessel.WaitFor(() => FindManifests(folder, subject).Length > 0, 5);
            return FindManifests(folder, subject).Select(found => found.Value).FirstOrDefault();
        }

        /// <summary>
        /// The manifests (path and content) with the given subject in the folder and below it.
        /// </summary>
        private static KeyValuePair<string, MessageFileManifest>[] FindManifests(string folder, string subject)
        {
            return (Directory.Exists(folder) ? Directory.GetFiles(folder, "*.content.msg.manifest.json", SearchOption.AllDirectories) : new string[0])
                .Select(file => FileManifestBase.FromFile(file, out MessageFileManifest manifest) && manifest.Subject == subject ? new KeyValuePair<string, MessageFileManifest>(file, manifest) : default)
                .Where(found => found.Value != null)
                .ToArray();
        }
    }
}
