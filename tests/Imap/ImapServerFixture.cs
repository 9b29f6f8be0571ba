using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.FileManifests;
using GaldaTro.Orilla.Tests.Common;
using GaldaTro.Orilla.Vessel.Server.Console.IoC;
using GaldaTro.Orilla.Vessel.Server.Imap.Helpers;
using GaldaTro.Orilla.Vessel.Server.Imap.MailboxHelper;
using MimeKit;
using Ninject;

namespace GaldaTro.Orilla.Tests.Imap
{
    /// <summary>
    /// The IMAP listener started as the program starts it (mailbox store initialised, then the
    /// wrapper started), on a free port of 127.0.0.1, for one tenant with two mailboxes; three
    /// messages wait in Alice's inbox before the start.
    /// </summary>
    public sealed class ImapServerFixture : IDisposable
    {
        public const long TenantUid = 7;
        public const long AliceUid = 71;
        public const long BobUid = 72;

        private readonly LumiImapServerWrapper _server;

        public ImapServerFixture()
        {
            DataRoot.Ensure();

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            this.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var tenant = new OrillaVesselServerConfigurationTenant { TenantUid = TenantUid, Enabled = true };
            tenant.ServerSettings.VesselServer.ImapServer.Port = (uint)this.Port;
            tenant.ServerSettings.VesselServer.ImapServer.Enabled = true;
            tenant.Mailboxes.Add(new OrillaVesselServerConfigurationTenantMailbox { MailboxUid = AliceUid, Name = "Alice", PrimaryAccount = "alice@ship.example", Password = "alice-secret", Enabled = true, SendMessageUpdates = true });
            tenant.Mailboxes.Add(new OrillaVesselServerConfigurationTenantMailbox { MailboxUid = BobUid, Name = "Bob", PrimaryAccount = "bob@ship.example", Password = "bob-secret", Enabled = true });
            new OrillaVesselServerConfiguration { Tenant = tenant }.Save();

            Deliver(AliceUid, "Berth assignment", "harbour@port.example", new DateTime(2024, 3, 1, 8, 0, 0), "Berth 4 from 0600.");
            Deliver(AliceUid, "Fuel order", "owner@shore.example", new DateTime(2024, 3, 5, 8, 0, 0), "Order 200 t MGO.");
            Deliver(AliceUid, "Crew change", "agent@port.example", new DateTime(2024, 3, 9, 8, 0, 0), "Two joiners at noon.");

            this.Kernel = new ServiceKernel();
            this.Kernel.Get<IMailboxHelper>().Initialize().Wait();
            this._server = this.Kernel.Get<LumiImapServerWrapper>();
            if (!this._server.Start())
            {
                throw new InvalidOperationException("The IMAP server did not start.");
            }
        }

        public int Port { get; }

        public ServiceKernel Kernel { get; }

        /// <summary>
        /// Puts a message and its manifest into a mailbox's inbox, as mail routing leaves them, and
        /// returns the manifest's path.
        /// </summary>
        public static string Deliver(long mailboxUid, string subject, string from, DateTime date, string text)
        {
            string address = mailboxUid == AliceUid ? "alice@ship.example" : "bob@ship.example";
            var message = new MimeMessage { Subject = subject, Date = date, Body = new TextPart("plain") { Text = text } };
            message.From.Add(MailboxAddress.Parse(from));
            message.To.Add(MailboxAddress.Parse(address));

            string path = Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantInboxFolder(TenantUid, mailboxUid), Guid.NewGuid().ToString("N") + ".content.msg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            message.WriteTo(path);
            new MessageFileManifest { MessageId = message.MessageId, Subject = subject, MailboxAddress = address, Inbound = true }.ToJsonFile(path + ".manifest.json");
            return path + ".manifest.json";
        }

        public void Dispose()
        {
            this._server.Stop();
            this.Kernel.Dispose();
        }
    }
}
