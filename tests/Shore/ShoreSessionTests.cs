using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.FileManifests;
using GaldaTro.Orilla.Tests.Server;
using GaldaTro.Orilla.Vessel.Server.Handlers;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Search;
using MailKit.Security;
using Xunit;
using static GaldaTro.Orilla.Tests.Shore.ShoreFixture;

namespace GaldaTro.Orilla.Tests.Shore
{
    /// <summary>
    /// Sessions with the shore stand-in and downloads from its mail API, through the vessel server
    /// as the console starts it.
    /// </summary>
    public class ShoreSessionTests : IClassFixture<ShoreFixture>
    {
        private readonly ShoreFixture _f;
        private readonly string _outQueue;
        private readonly string _inbox;
        private readonly string _shoreInQueue;

        public ShoreSessionTests(ShoreFixture fixture)
        {
            this._f = fixture;
            this._outQueue = OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueFolder(fixture.Vessel.TenantUid);
            this._inbox = OrillaFileSystemHelpers.GetOrillaVesselTenantInboxFolder(fixture.Vessel.TenantUid, 1);
            this._shoreInQueue = Path.Combine(fixture.ShoreFolder, "in_queue");
        }

        [Fact]
        public void ConnectDownloadsTheConfigurationAndTheCertificateAuthority()
        {
            this._f.RunSession();

            Assert.True(this._f.Tenant.TryFindMailbox("bosun@ship.example", out _));
            var settings = this._f.Tenant.ServerSettings.Settings;
            Assert.Equal(settings.CertAuthorityPkfHash, settings.LoadedCertAuthorityPkfHash);
            Assert.Equal(new X509Certificate2(this._f.Shore.CertificateAuthority).Thumbprint, new X509Certificate2(CertificateHelper.VesselServerCertificateAuthorityCertificatePath).Thumbprint);
        }

        [Theory]
        [InlineData("connect")]
        [InlineData("threshold")]
        [InlineData("importance")]
        [InlineData("interval")]
        public void MailQueuedThroughSmtpIsUploaded(string trigger)
        {
            this._f.Configure(t =>
            {
                t.ServerSettings.ShoreServer.AutoConnectForOutgoingMessagesThreshold = trigger == "threshold" ? 1u : 0u;
                t.ServerSettings.ShoreServer.AutoConnectForOutgoingMessagesWithHighImportance = trigger == "importance";
                t.ServerSettings.ShoreServer.IntervalSeconds = trigger == "interval" ? 2u : 0u;
            });
            try
            {
                var subject = "Noon report " + trigger;
                this.SendMail(subject, trigger == "importance" ? MailPriority.High : MailPriority.Normal);
                if (trigger == "connect")
                {
                    WaitFor(() => Find(this._outQueue, subject) != null);
                    this._f.RunSession();
                }

                WaitFor(() => Find(this._shoreInQueue, subject) != null);
                WaitFor(() => Find(this._outQueue, subject) == null);
            }
            finally
            {
                this._f.Configure(t =>
                {
                    t.ServerSettings.ShoreServer.AutoConnectForOutgoingMessagesThreshold = 0;
                    t.ServerSettings.ShoreServer.AutoConnectForOutgoingMessagesWithHighImportance = false;
                    t.ServerSettings.ShoreServer.IntervalSeconds = 0;
                });
                // A session the trigger started may still be ending.
                Thread.Sleep(1500);
                WaitFor(() => !VesselServerStatus.Instance.ConnectedToShoreServer);
                Thread.Sleep(500);
            }
        }

        [Fact]
        public void MessagingLimitsFromTheMailApiBounceMailOverTheLimit()
        {
            // The shore counts Alice's messages it has received, one of them sent earlier.
            Directory.CreateDirectory(this._shoreInQueue);
            var earlier = Path.Combine(this._shoreInQueue, Guid.NewGuid().ToString("N") + ".content.msg");
            File.WriteAllText(earlier, "Subject: Earlier\r\n\r\nSent before\r\n");
            new MessageFileManifest { MailboxAddress = TestVessel.Alice, SenderAddress = TestVessel.Alice, Recipients = new[] { "office@shore.example" }, Subject = "Earlier" }.ToJsonFile(earlier + ".manifest.json");
            var sent = Directory.GetFiles(this._shoreInQueue, "*.manifest.json").Count(path => FileManifestBase.FromFile(path, out MessageFileManifest manifest) && !manifest.Inbound && manifest.MailboxAddress == TestVessel.Alice);
            this._f.Configure(t => t.Mailboxes.First().Outfilter.limit_messages = sent);
            try
            {
                this.SendMail("Over the limit", MailPriority.Normal);
                WaitFor(() => Find(this._outQueue, "Over the limit") != null);
                this._f.RunSession();

                Assert.Null(Find(this._shoreInQueue, "Over the limit"));
                Assert.Null(Find(this._outQueue, "Over the limit"));
                Assert.NotNull(Find(this._inbox, "Delivery Status Notification (Failure)"));
            }
            finally
            {
                this._f.Configure(t => t.Mailboxes.First().Outfilter.limit_messages = 1000);
            }
        }

        [Fact]
        public void APartAtShoreThatDoesNotMatchIsDroppedAndTheFileSentAgain()
        {
            this.SendMail("Resumed", MailPriority.Normal);
            WaitFor(() => Find(this._outQueue, "Resumed") != null);
            var content = Directory.GetFiles(this._outQueue, "*.content.msg", SearchOption.AllDirectories)
                .Single(path => FileManifestBase.FromFile(path + ".manifest.json", out MessageFileManifest manifest) && manifest.Subject == "Resumed");
            var original = File.ReadAllBytes(content);
            // The shore holds a first part of the file (from a broken session) whose bytes differ.
            var part = Path.Combine(this._f.ShoreFolder, "transactions", Path.GetFileName(content));
            Directory.CreateDirectory(Path.GetDirectoryName(part));
            File.WriteAllBytes(part, new byte[10]);
            this._f.RunSession();

            Assert.Equal(original, File.ReadAllBytes(Path.Combine(this._shoreInQueue, Path.GetFileName(content))));
            Assert.Null(Find(this._outQueue, "Resumed"));
        }

        [Fact]
        public void FilesHeldAtShoreAreDownloadedAndDelivered()
        {
            this._f.QueueAtShore("Weather routing");
            this._f.RunSession();

            WaitFor(() => Find(this._inbox, "Weather routing") != null);
            Assert.Empty(Directory.GetFiles(Path.Combine(this._f.ShoreFolder, "out_queue", OutQueue.Normal)));
        }

        [Fact]
        public void ShoreStatesAreAppliedAndMailboxChangesReachTheShore()
        {
            var kept = this._f.QueueAtShore("Read and deleted on board");
            var dropped = this._f.QueueAtShore("Deleted ashore");
            this._f.RunSession();
            WaitFor(() => Find(this._inbox, "Read and deleted on board") != null && Find(this._inbox, "Deleted ashore") != null);

            this._f.Shore.GetMailboxInfo(this._f.Vessel.TenantUid).Update(1, dropped, info => { info.Deleted = true; info.DeletedUpdatedOn = DateTime.UtcNow; });
            var port = (int)this._f.Tenant.ServerSettings.VesselServer.ImapServer.Port;
            using (var imap = new ImapClient())
            {
                imap.Connect("127.0.0.1", port, SecureSocketOptions.None);
                imap.Authenticate(TestVessel.Alice, TestVessel.Password);
                imap.Inbox.Open(FolderAccess.ReadWrite);
                imap.Inbox.AddFlags(imap.Inbox.Search(SearchQuery.SubjectContains("Read and deleted")), MessageFlags.Seen, true);
                imap.Disconnect(true);
            }
            using (var pop3 = new Pop3Client())
            {
                pop3.Connect("127.0.0.1", (int)this._f.Tenant.ServerSettings.VesselServer.Pop3Server.Port, SecureSocketOptions.None);
                pop3.Authenticate(TestVessel.Alice, TestVessel.Password);
                pop3.DeleteMessage(Enumerable.Range(0, pop3.Count).Single(i => pop3.GetMessageHeaders(i)["Subject"] == "Read and deleted on board"));
                pop3.Disconnect(true);
            }
            this._f.RunSession();

            WaitFor(() => Find(this._inbox, "Deleted ashore") == null);
            var state = this._f.Shore.GetMailboxInfo(this._f.Vessel.TenantUid).Get(1, kept);
            Assert.True(state.Read);
            Assert.True(state.Deleted);
        }

        [Fact]
        public void WrongCredentialsAreRefusedAndNothingIsTransferred()
        {
            var started = DateTime.UtcNow;
            this.SendMail("Not for shore", MailPriority.Normal);
            WaitFor(() => Find(this._outQueue, "Not for shore") != null);
            this._f.QueueAtShore("Not for the ship");
            this._f.Tenant.ServerSettings.Settings.Password = "wrong";
            try
            {
                this._f.RunSession();

                Assert.True(StatusSince(started, "The authentication with Shore Server failed. Please check your user name and password."));
                Assert.NotNull(Find(this._outQueue, "Not for shore"));
                Assert.Null(Find(this._shoreInQueue, "Not for shore"));
                Assert.Null(Find(this._inbox, "Not for the ship"));
            }
            finally
            {
                this._f.Tenant.ServerSettings.Settings.Password = "shore-secret";
            }
        }

        [Fact]
        public void DisconnectEndsAKeptAliveSession()
        {
            this._f.Configure(t => t.ServerSettings.ShoreServer.KeepConnectionAlive = true);
            try
            {
                var started = DateTime.UtcNow;
                this._f.Tray.Connect();
                WaitFor(() => VesselServerStatus.Instance.ConnectedToShoreServer);
                Thread.Sleep(3000);
                Assert.True(VesselServerStatus.Instance.ConnectedToShoreServer);

                this._f.Tray.Disconnect();
                WaitFor(() => StatusSince(started, "The connection with Shore Server was disconnected."), 10);
            }
            finally
            {
                this._f.Configure(t => t.ServerSettings.ShoreServer.KeepConnectionAlive = false);
                Thread.Sleep(500);
            }
        }

        private void SendMail(string subject, MailPriority priority)
        {
            using (var client = new SmtpClient("127.0.0.1", (int)this._f.Tenant.ServerSettings.VesselServer.SmtpServer.Port) { Credentials = new NetworkCredential(TestVessel.Alice, TestVessel.Password) })
            using (var message = new MailMessage(TestVessel.Alice, "office@shore.example", subject, "Position 12N 45E") { Priority = priority })
            {
                client.Send(message);
            }
        }
    }
}
