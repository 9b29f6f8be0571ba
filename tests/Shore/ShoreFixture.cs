using System;
using System.IO;
using System.Linq;
using System.Threading;
using AsyncSocketHandlerLib.Logging;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.FileManifests;
using GaldaTro.Orilla.Tests.Server;
using GaldaTro.Orilla.Vessel.Server.Handlers;
using Ninject;
using ShoreStandIn;
using Xunit;

namespace GaldaTro.Orilla.Tests.Shore
{
    /// <summary>
    /// The shore stand-in and a vessel server whose BaseUrl and shore server point at it. Alice's
    /// mailbox has a messaging limit and sends message updates; the stand-in serves the same tenant
    /// with one mailbox more (bosun).
    /// </summary>
    public sealed class ShoreFixture : IDisposable
    {
        public ShoreFixture() : this("127.0.0.1", null)
        {
        }

        /// <summary>
        /// The stand-in on another local address (present while it starts), and a change to the
        /// tenant that both sides get.
        /// </summary>
        internal ShoreFixture(string address, Action<OrillaVesselServerConfigurationTenant> configure)
        {
            ShoreServer shore = null;
            OrillaVesselServerConfigurationTenant served = null;
            this.Vessel = new TestVessel(tenant =>
            {
                tenant.ServerSettings.Settings.Username = "vessel-" + tenant.TenantUid;
                tenant.ServerSettings.Settings.Password = "shore-secret";
                var alice = tenant.Mailboxes.First();
                alice.SendMessageUpdates = true;
                alice.Outfilter = new OrillaVesselServerConfigurationTenantMailboxOutfilter { cycle = "day", limit_messages = 1000 };
                configure?.Invoke(tenant);

                served = tenant.ToJson().FromJson<OrillaVesselServerConfigurationTenant>();
                served.Mailboxes.Add(new OrillaVesselServerConfigurationTenantMailbox { MailboxUid = 3, Name = "Bosun", PrimaryAccount = "bosun@ship.example", Password = TestVessel.Password, Enabled = true });
                var settings = new ShoreServerSettings { Address = address };
                settings.Configuration.Tenants.Add(new OrillaShoreServerConfigurationTenant { TenantUid = tenant.TenantUid, ClientConfiguration = served });
                shore = new ShoreServer(settings);
                FileSystemHelpers.ForciblyDeleteDirectory(shore.GetTenantFolder(tenant.TenantUid));
                shore.Start();

                tenant.ServerSettings.Settings.BaseUrl = shore.BaseUrl;
                tenant.ServerSettings.ShoreServer.Address = address;
                tenant.ServerSettings.ShoreServer.Port = (uint)shore.Port;
            });
            this.Shore = shore;
            this.ServedTenant = served;
            this.ShoreFolder = shore.GetTenantFolder(this.Vessel.TenantUid);
            this.Tray = new TrayAgentService(this.Vessel.Configuration, this.Vessel.Kernel.Get<IServiceLogger>(), this.Vessel.Manager);
        }

        public TestVessel Vessel { get; }

        public ShoreServer Shore { get; }

        public string ShoreFolder { get; }

        public OrillaVesselServerConfigurationTenant ServedTenant { get; }

        public OrillaVesselServerConfigurationTenant Tenant => this.Vessel.Configuration.Tenant;

        public TrayAgentService Tray { get; }

        /// <summary>
        /// Changes the tenant on the vessel and in what the stand-in serves, so a configuration
        /// download keeps the change.
        /// </summary>
        public void Configure(Action<OrillaVesselServerConfigurationTenant> change)
        {
            change(this.Tenant);
            change(this.ServedTenant);
        }

        /// <summary>
        /// Asks for a session as the tray does and waits until it has ended.
        /// </summary>
        public void RunSession()
        {
            var started = DateTime.UtcNow;
            this.Tray.Connect();
            WaitFor(() => StatusSince(started, "The connection with Shore Server was disconnected."));
            // The shore lock is released right after the disconnect message.
            Thread.Sleep(500);
        }

        /// <summary>
        /// Whether the server status got the given message since the given time (UTC).
        /// </summary>
        public static bool StatusSince(DateTime since, string text)
        {
            var messages = VesselServerStatus.Instance.Messages;
            lock (messages)
            {
                return messages.Any(m => m.TimeStamp >= since && m.Text == text);
            }
        }

        /// <summary>
        /// The manifest with the given subject in a folder (and its sub-folders), or null.
        /// </summary>
        public static MessageFileManifest Find(string folder, string subject)
        {
            return (Directory.Exists(folder) ? Directory.GetFiles(folder, "*.content.msg.manifest.json", SearchOption.AllDirectories) : new string[0])
                .Select(path => FileManifestBase.FromFile(path, out MessageFileManifest manifest) ? manifest : null)
                .FirstOrDefault(manifest => manifest?.Subject == subject);
        }

        /// <summary>
        /// Places a message for Alice in the stand-in's normal out queue; returns its message id.
        /// </summary>
        public string QueueAtShore(string subject)
        {
            var id = $"<{Guid.NewGuid():N}@shore.example>";
            var content = Path.Combine(this.ShoreFolder, "out_queue", OutQueue.Normal, Guid.NewGuid().ToString("N") + ".content.msg");
            Directory.CreateDirectory(Path.GetDirectoryName(content));
            File.WriteAllText(content, $"From: office@shore.example\r\nTo: {TestVessel.Alice}\r\nSubject: {subject}\r\nMessage-ID: {id}\r\n\r\nHello ship\r\n");
            new MessageFileManifest { MessageId = id, Inbound = true, MailboxAddress = TestVessel.Alice, Recipients = new[] { TestVessel.Alice }, SenderAddress = "office@shore.example", Subject = subject }
                .ToJsonFile(content + ".manifest.json");
            return id;
        }

        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            Assert.True(TestVessel.WaitFor(condition, seconds), "Timed out waiting for the condition.");
        }

        public void Dispose()
        {
            this.Vessel.Dispose();
            this.Shore.Stop();
        }
    }
}
