using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Tests.Common;
using GaldaTro.Orilla.Vessel.Server.Console.IoC;
using GaldaTro.Orilla.Vessel.Server.Handlers;
using Ninject;

namespace GaldaTro.Orilla.Tests.Server
{
    /// <summary>
    /// A vessel server started as the console starts it (005's ServiceKernel, then
    /// VesselServerProcessManager.Startup) on free ports of 127.0.0.1. Its configuration holds one
    /// tenant of its own (a new uid each time, so folders left by earlier servers don't meet it) with
    /// two mailboxes, alice and bob; the caller may change the tenant before the start.
    /// </summary>
    public class TestVessel : IDisposable
    {
        private static long _LastTenantUid = 100;

        public TestVessel(Action<OrillaVesselServerConfigurationTenant> configure = null)
        {
            DataRoot.Ensure();
            this.Tenant = CreateTenant(configure);
            new OrillaVesselServerConfiguration { Tenant = this.Tenant }.Save();

            this.Kernel = new ServiceKernel();
            this.Manager = this.Kernel.Get<VesselServerProcessManager>();
            this.Manager.Startup();
        }

        /// <summary>
        /// The tenant a test server gets: a new uid, alice and bob, SMTP/POP3/IMAP/web on free ports
        /// (web disabled), then the caller's changes.
        /// </summary>
        public static OrillaVesselServerConfigurationTenant CreateTenant(Action<OrillaVesselServerConfigurationTenant> configure = null)
        {
            var tenant = new OrillaVesselServerConfigurationTenant { TenantUid = Interlocked.Increment(ref _LastTenantUid), Enabled = true };
            var vesselServer = tenant.ServerSettings.VesselServer;
            vesselServer.SmtpServer.Port = (uint)FreePort();
            vesselServer.Pop3Server.Port = (uint)FreePort();
            vesselServer.ImapServer.Port = (uint)FreePort();
            vesselServer.WebServer.Port = (uint)FreePort();
            vesselServer.WebServer.Enabled = false;
            tenant.Mailboxes.Add(new OrillaVesselServerConfigurationTenantMailbox { MailboxUid = 1, Name = "Alice", PrimaryAccount = Alice, Password = Password, Enabled = true, CrewMailbox = true, InternalByPassAllowed = true });
            tenant.Mailboxes.Add(new OrillaVesselServerConfigurationTenantMailbox { MailboxUid = 2, Name = "Bob", PrimaryAccount = Bob, Password = Password, Enabled = true, CrewMailbox = true, InternalByPassAllowed = true });
            configure?.Invoke(tenant);
            return tenant;
        }

        public const string Alice = "alice@ship.example";

        public const string Bob = "bob@ship.example";

        public const string Password = "secret-1";

        public OrillaVesselServerConfigurationTenant Tenant { get; }

        public long TenantUid => this.Tenant.TenantUid;

        public ServiceKernel Kernel { get; }

        public VesselServerProcessManager Manager { get; }

        /// <summary>
        /// The configuration the running server holds (the one the tray and the mail API change).
        /// </summary>
        public AutoLoadedOrillaVesselServerConfiguration Configuration => this.Manager.Configuration;

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Waits up to the given time for a condition that the server's threads make true.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }

                Thread.Sleep(200);
            }

            return true;
        }

        public void Dispose()
        {
            this.Manager.Shutdown();
            this.Kernel.Dispose();

            // Mono's net.pipe listener leaves a worker waiting for a client after the tray service host closes; unloading the tests' AppDomain with it there may crash the test host, so one connection ends that wait.
            try
            {
                using (var pipe = new NamedPipeClientStream(".", @"OrillaVesselServer\TrayAgentService"))
                {
                    pipe.Connect(500);
                }
            }
            catch (Exception e) when (e is TimeoutException || e is IOException)
            {
            }
        }
    }
}
