using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using AsyncSocketHandlerLib.Listener;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.FileManifests;
using GaldaTro.Orilla.Tests.Common;
using GaldaTro.Orilla.Vessel.Server.Console.IoC;
using Ninject;

namespace GaldaTro.Orilla.Tests.Smtp
{
    /// <summary>
    /// The "SmtpHost" listener as the console host binds it, on a free port of 127.0.0.1, with a
    /// temporary data root holding one tenant with two mailboxes (STARTTLS offered).
    /// </summary>
    public sealed class SmtpServerFixture : IDisposable
    {
        private const long TenantUid = 5;
        private readonly ServiceKernel _kernel;
        private readonly ISocketHandlerListener _listener;

        public SmtpServerFixture()
        {
            DataRoot.Ensure();

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            this.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var tenant = new OrillaVesselServerConfigurationTenant { TenantUid = TenantUid, Enabled = true };
            var smtpServer = tenant.ServerSettings.VesselServer.SmtpServer;
            smtpServer.Port = (uint)this.Port;
            smtpServer.SecurityType = 1;
            smtpServer.Enabled = true;
            tenant.Mailboxes.Add(new OrillaVesselServerConfigurationTenantMailbox { MailboxUid = 1, Name = "Alice", PrimaryAccount = "alice@ship.example", Password = "alice-secret", Enabled = true });
            tenant.Mailboxes.Add(new OrillaVesselServerConfigurationTenantMailbox { MailboxUid = 2, Name = "Bob", PrimaryAccount = "bob@ship.example", Password = "bob-secret", Enabled = true });
            new OrillaVesselServerConfiguration { Tenant = tenant }.Save();

            this.InQueueFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantInQueueFolder(TenantUid);
            this._kernel = new ServiceKernel();
            this._listener = this._kernel.Get<ISocketHandlerListener>("SmtpHost");
            this._listener.Start();
        }

        public int Port { get; }

        public string InQueueFolder { get; }

        /// <summary>
        /// The manifest in the in-queue with the given subject (null if none) and its content file.
        /// </summary>
        public MessageFileManifest FindQueued(string subject, out string contentFile)
        {
            contentFile = null;
            foreach (var manifestFile in Directory.Exists(this.InQueueFolder) ? Directory.GetFiles(this.InQueueFolder, "*.content.msg.manifest.json") : new string[0])
            {
                if (FileManifestBase.FromFile(manifestFile, out MessageFileManifest manifest) && manifest.Subject == subject)
                {
                    contentFile = manifestFile.Substring(0, manifestFile.Length - ".manifest.json".Length);
                    return manifest;
                }
            }

            return null;
        }

        public void Dispose()
        {
            this._listener.Stop();
            this._kernel.Dispose();
        }
    }
}
