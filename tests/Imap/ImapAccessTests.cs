using System;
using System.Collections.Generic;
using System.Linq;
using GaldaTro.Orilla.Common.Handlers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.Messages;
using GaldaTro.Orilla.Vessel.Server.Imap;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using Ninject;
using Xunit;

namespace GaldaTro.Orilla.Tests.Imap
{
    /// <summary>
    /// IMAP access with the mail client a user would use (MailKit), against the mailbox store.
    /// </summary>
    public class ImapAccessTests : IClassFixture<ImapServerFixture>
    {
        private readonly ImapServerFixture _server;

        public ImapAccessTests(ImapServerFixture server)
        {
            this._server = server;
        }

        [Fact]
        public void ReadSearchFileAndDeleteInboxMailReportingToShore()
        {
            using (var client = this.Connect())
            {
                // no SASL mechanism left, so MailKit logs in with LOGIN
                client.AuthenticationMechanisms.Clear();
                client.Authenticate("alice@ship.example", "alice-secret");

                var names = client.GetFolders(client.PersonalNamespaces[0]).Select(f => f.FullName).ToList();
                Assert.Contains("INBOX", names);
                Assert.Contains("Drafts", names);
                Assert.Contains("Trash", names);

                // new inbox mail has no flags at all, which still counts as unseen
                var inbox = client.Inbox;
                inbox.Status(StatusItems.Count | StatusItems.Unread);
                Assert.Equal(3, inbox.Count);
                Assert.Equal(3, inbox.Unread);

                inbox.Open(FolderAccess.ReadWrite);
                var uids = inbox.Fetch(0, -1, MessageSummaryItems.Envelope | MessageSummaryItems.UniqueId)
                    .ToDictionary(m => m.Envelope.Subject, m => m.UniqueId);
                Assert.Equal(new[] { "Berth assignment", "Crew change", "Fuel order" }, uids.Keys.OrderBy(s => s));
                UniqueId berth = uids["Berth assignment"], fuel = uids["Fuel order"], crew = uids["Crew change"];

                Assert.Equal("Fuel order", inbox.GetHeaders(fuel)["Subject"]);
                Assert.Contains("Order 200 t MGO.", inbox.GetMessage(fuel).TextBody);

                Assert.Equal(3, inbox.Search(SearchQuery.NotSeen).Count);
                Assert.Equal(new[] { fuel }, inbox.Search(SearchQuery.FromContains("owner")));
                Assert.Equal(new[] { fuel, crew }.OrderBy(u => u.Id), inbox.Search(SearchQuery.DeliveredAfter(new DateTime(2024, 3, 3))).OrderBy(u => u.Id));
                var sorted = uids.Values.OrderBy(u => u.Id).ToList();
                Assert.Equal(sorted.Skip(1), inbox.Search(SearchQuery.Uids(new UniqueIdRange(sorted[1], UniqueId.MaxValue))).OrderBy(u => u.Id));

                inbox.AddFlags(fuel, MessageFlags.Seen, true);
                Assert.Equal(new[] { berth, crew }.OrderBy(u => u.Id), inbox.Search(SearchQuery.NotSeen).OrderBy(u => u.Id));

                // a client's delete: copy to Trash, mark deleted, expunge
                inbox.CopyTo(crew, client.GetFolder("Trash"));
                inbox.AddFlags(crew, MessageFlags.Deleted, true);
                inbox.Expunge();
                Assert.Equal(2, inbox.Search(SearchQuery.All).Count);

                var trash = client.GetFolder("Trash");
                trash.Open(FolderAccess.ReadOnly);
                Assert.Equal("Crew change", trash.GetMessage(0).Subject);
            }

            var messages = new List<Message>();
            var tenant = this._server.Kernel.Get<AutoLoadedOrillaVesselServerConfiguration>().Tenant;
            while (VesselServerMessageOutQueue.Instance.TryDequeueMessage(tenant, out Message message))
            {
                messages.Add(message);
            }

            var read = Assert.IsType<SetReadPayload>(Assert.Single(messages, m => m.Name == "SetRead").Payload);
            Assert.True(read.Read);
            Assert.Equal(ImapServerFixture.AliceUid, read.MailboxUid);
            Assert.Single(messages, m => m.Name == "SetDeleted");
        }

        [Fact]
        public void FoldersAndDraftsWithAuthenticatePlain()
        {
            using (var client = this.Connect())
            {
                client.Authenticate(new SaslMechanismPlain("alice@ship.example", "alice-secret"));
                var root = client.GetFolder(client.PersonalNamespaces[0]);

                var reports = root.Create("Reports", true);
                reports.Rename(root, "Reports 2024");
                Assert.Contains("Reports 2024", root.GetSubfolders().Select(f => f.Name));
                Assert.DoesNotContain("Reports", root.GetSubfolders().Select(f => f.Name));
                reports.Delete();
                Assert.DoesNotContain("Reports 2024", root.GetSubfolders().Select(f => f.Name));

                var draft = new MimeMessage { Subject = "Arrival notice", Body = new TextPart("plain") { Text = "ETA 1400." } };
                draft.From.Add(MailboxAddress.Parse("alice@ship.example"));
                var drafts = client.GetFolder("Drafts");
                UniqueId? uid = drafts.Append(draft, MessageFlags.Draft);
                Assert.True(uid.HasValue);

                drafts.Open(FolderAccess.ReadOnly);
                Assert.Equal("Arrival notice", drafts.GetMessage(uid.Value).Subject);
                Assert.Equal(new[] { uid.Value }, drafts.Search(SearchQuery.Draft));
            }
        }

        [Fact]
        public void MailDeliveredWhileRunningIsIndexed()
        {
            string manifest = ImapServerFixture.Deliver(ImapServerFixture.BobUid, "Weather routing", "routing@shore.example", DateTime.Now, "Alter course to 095.");
            // as mail routing announces a message it moved into an inbox
            this._server.Kernel.Get<ImapEventHub>().FileCreated(manifest);

            using (var client = this.Connect())
            {
                client.Authenticate(new SaslMechanismPlain("bob@ship.example", "bob-secret"));
                client.Inbox.Open(FolderAccess.ReadOnly);
                Assert.Equal("Weather routing", client.Inbox.GetMessage(0).Subject);
            }
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            using (var client = this.Connect())
            {
                Assert.Throws<AuthenticationException>(() => client.Authenticate(new SaslMechanismPlain("alice@ship.example", "wrong")));
                client.AuthenticationMechanisms.Clear();
                Assert.Throws<AuthenticationException>(() => client.Authenticate("alice@ship.example", "bob-secret"));
                Assert.False(client.IsAuthenticated);
            }
        }

        private ImapClient Connect()
        {
            var client = new ImapClient();
            client.Connect("127.0.0.1", this._server.Port, SecureSocketOptions.None);
            return client;
        }
    }
}
