using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Tests.Server;
using GaldaTro.Orilla.Vessel.Server.Handlers;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using Xunit;

namespace GaldaTro.Orilla.Tests.TrayService
{
    /// <summary>
    /// The operations the tray agent calls, on the service instance that TrayAgentServiceHandler
    /// hosts in a started server (Mono's pipe client cannot call the pipe host).
    /// </summary>
    public class TrayAgentServiceTests
    {
        [Fact]
        public void StatusStatisticsAndMessagesShowTheQueuesAndInboxes()
        {
            using (var vessel = new TestVessel())
            {
                var tray = Hosted(vessel);
                using (var client = new SmtpClient("127.0.0.1", (int)vessel.Tenant.ServerSettings.VesselServer.SmtpServer.Port) { Credentials = new NetworkCredential(TestVessel.Alice, TestVessel.Password) })
                {
                    client.Send(TestVessel.Alice, TestVessel.Bob, "Crew list", "12 persons on board");
                    client.Send(TestVessel.Alice, "office@shore.example", "Noon report", "Position 12N 45E");
                }

                Assert.True(TestVessel.WaitFor(() => tray.GetServerStatus().TotalMessageCount == 1 && tray.GetServerStatus().ItemsInNormalOutQueue + tray.GetServerStatus().ItemsInPriorityOutQueue == 1));
                // The replies as the tray gets them through the pipe.
                var status = Piped(tray.GetServerStatus());
                Assert.Equal(2, status.MailboxCount);
                Assert.Equal(0, status.ItemsInInQueue);
                Assert.False(status.BackupModeActive);
                var queues = Piped(tray.GetQueueStatistics());
                Assert.Equal(1, queues.OutQueueNormalInfo.NumberOfMessages + queues.OutQueuePriorityInfo.NumberOfMessages);
                Assert.True(queues.OutQueueNormalInfo.Size + queues.OutQueuePriorityInfo.Size > 0);
                var mailboxes = Piped(tray.GetMailboxStatistics()).MailboxInfos.ToDictionary(info => info.Mailbox.PrimaryAccount);
                Assert.Equal(1, mailboxes[TestVessel.Bob].NumberOfMessages);
                Assert.Equal(1, mailboxes[TestVessel.Bob].NumberOfUnreadMessages);
                Assert.True(mailboxes[TestVessel.Bob].MailboxSize > 0);
                Assert.Equal(0, mailboxes[TestVessel.Alice].NumberOfMessages);
                var transfers = Piped(tray.GetFileTransfers());
                Assert.True(transfers == null || transfers.Item1 != null && transfers.Item2 != null);

                // The background poll reports the highest level since the last poll, once.
                tray.GetServerBackgroundStatus();
                VesselServerStatus.Instance.AddMessage(MessageLevel.Warning, "General", "Disk almost full");
                Assert.Equal(MessageLevel.Warning, tray.GetServerBackgroundStatus().HighestNewTrayMessageLevel);
                VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "General", "Disk full");
                VesselServerStatus.Instance.AddMessage(MessageLevel.Warning, "General", "Disk almost full");
                Assert.Equal(MessageLevel.Error, tray.GetServerBackgroundStatus().HighestNewTrayMessageLevel);
                Assert.Equal(MessageLevel.Information, tray.GetServerBackgroundStatus().HighestNewTrayMessageLevel);

                Assert.Contains(Piped(tray.GetServerStatus()).Messages, message => message.Text == "Disk full");
                // The server keeps the last 1000 messages and tells the tray it dropped older ones.
                for (int i = 0; i <= 1000; i++)
                {
                    VesselServerStatus.Instance.AddMessage(MessageLevel.Debug, "General", "Tick " + i);
                }

                Assert.True(Piped(tray.GetServerStatus()).OlderMessagesDeleted);
                tray.ClearMessages();
                Assert.DoesNotContain(tray.GetServerStatus().Messages, message => message.Text == "Tick 1000");
                Assert.DoesNotContain("Tick 1000", File.ReadAllText(Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselRootFolder(), "GaldaTro.Orilla.Vessel.Server.Messages.json")));
            }
        }

        [Fact]
        public void ConnectIsRefusedWithoutCredentialsAndOtherwiseReachesTheMailProcessor()
        {
            using (var api = new RefusingMailApi())
            using (var vessel = new TestVessel(tenant =>
            {
                tenant.ServerSettings.Settings.BaseUrl = api.BaseUrl;
                tenant.ServerSettings.ShoreServer.Address = "127.0.0.1";
                tenant.ServerSettings.ShoreServer.Port = (uint)TestVessel.FreePort();
            }))
            {
                var tray = Hosted(vessel);
                VesselServerStatus.Instance.PendingConnectRequest = false;
                // A fault, whose reason the tray shows.
                var refused = Record.Exception(() => tray.Connect());
                Assert.Equal("System.ServiceModel.FaultException", refused?.GetType().FullName);
                Assert.Contains("credentials are missing", refused.Message);
                Assert.False(VesselServerStatus.Instance.PendingConnectRequest);

                var settings = vessel.Configuration.Tenant.ServerSettings.Settings;
                settings.Username = "vessel-" + vessel.TenantUid;
                settings.Password = "shore-secret";
                var started = DateTime.UtcNow;
                tray.Connect();

                // The forced configuration download asks the mail API; the forced shore session
                // finds no shore server listening.
                Assert.True(TestVessel.WaitFor(() => StatusSince(started, "The connection with Shore Server could not be established.")));
                Assert.Equal("vessel-" + vessel.TenantUid, api.LastUser);
                Assert.True(StatusSince(started, "The configuration could not be downloaded, because the user name and/or password are incorrect."));
                Assert.False(VesselServerStatus.Instance.PendingConnectRequest);
                Assert.False(VesselServerStatus.Instance.WasLastShoreServerConnectionSuccessful);
            }
        }

        [Fact]
        public void UpdatedSettingsArePersistedAndNewCredentialsQueueAConnect()
        {
            using (var api = new RefusingMailApi())
            using (var vessel = new TestVessel(tenant => tenant.ServerSettings.Settings.BaseUrl = api.BaseUrl))
            {
                var tray = Hosted(vessel);
                try
                {
                    var settings = Piped(tray.GetSettings());
                    Assert.True(settings.AutoScroll);
                    settings.ShowDebugMessages = true;
                    settings.AutoScroll = false;
                    settings.CategoryFilter = new[] { "ShoreServer" };
                    var serverSettings = settings.Configuration.Tenant.ServerSettings;
                    serverSettings.VesselServer.TerminalProfiles.Add(new OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile { Id = 1, Name = "Bridge terminal", Address = "127.0.0.1", Port = 23 });
                    serverSettings.Settings.Username = "vessel-" + vessel.TenantUid;
                    serverSettings.Settings.Password = "shore-secret";
                    var started = DateTime.UtcNow;
                    tray.UpdateSettings(Piped(settings));

                    var stored = File.ReadAllText(Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselRootFolder(), "GaldaTro.Orilla.Vessel.Server.Settings.json")).FromJson<Settings>();
                    Assert.True(stored.ShowDebugMessages);
                    Assert.False(stored.AutoScroll);
                    Assert.Equal(new[] { "ShoreServer" }, stored.CategoryFilter);
                    var saved = File.ReadAllText(Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselRootFolder(), "GaldaTro.Orilla.Vessel.Server.Configuration.json")).FromJson<OrillaVesselServerConfiguration>();
                    Assert.Equal("vessel-" + vessel.TenantUid, saved.Tenant.ServerSettings.Settings.Username);
                    Assert.Equal("Bridge terminal", saved.Tenant.ServerSettings.VesselServer.TerminalProfiles.Single().Name);
                    Assert.Equal("shore-secret", tray.GetSettings().Configuration.Tenant.ServerSettings.Settings.Password);

                    Assert.True(StatusSince(started, "The user name and/or password were changed. A connection will be made to update the configuration."));
                    // The queued connect asks the mail API; no shore server is configured yet.
                    Assert.True(TestVessel.WaitFor(() => StatusSince(started, "Skipping connection to Shore Server, because the configuration is invalid.")));
                    Assert.Equal("vessel-" + vessel.TenantUid, api.LastUser);
                }
                finally
                {
                    var settings = Piped(tray.GetSettings());
                    settings.ShowDebugMessages = false;
                    settings.AutoScroll = true;
                    settings.CategoryFilter = null;
                    tray.UpdateSettings(settings);
                }
            }
        }

        [Fact]
        public void BackupModeStopsTheMailServicesUntilItIsTurnedOff()
        {
            using (var vessel = new TestVessel())
            {
                var tray = Hosted(vessel);
                var ports = new[] { vessel.Tenant.ServerSettings.VesselServer.SmtpServer.Port, vessel.Tenant.ServerSettings.VesselServer.Pop3Server.Port, vessel.Tenant.ServerSettings.VesselServer.ImapServer.Port };
                try
                {
                    tray.SetBackupMode(true);

                    Assert.True(tray.GetServerStatus().BackupModeActive);
                    Assert.True(tray.GetSettings().BackupModeActive);
                    Assert.Contains("\"BackupModeActive\": true", File.ReadAllText(Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselRootFolder(), "GaldaTro.Orilla.Vessel.Server.Settings.json")));
                    Assert.All(ports, port => Assert.False(Accepts(port)));
                    vessel.Manager.StartAll();
                    Assert.All(ports, port => Assert.False(Accepts(port)));

                    var started = DateTime.UtcNow;
                    tray.SetBackupMode(false);

                    Assert.False(tray.GetServerStatus().BackupModeActive);
                    Assert.All(ports, port => Assert.True(Accepts(port)));
                    // The connect request that follows finds no credentials.
                    Assert.True(TestVessel.WaitFor(() => StatusSince(started, "Skipping connection to Shore Server, because the configuration is invalid.")));
                    // The restarted mail processor delivers again.
                    using (var client = new SmtpClient("127.0.0.1", (int)ports[0]) { Credentials = new NetworkCredential(TestVessel.Alice, TestVessel.Password) })
                    {
                        client.Send(TestVessel.Alice, TestVessel.Bob, "Backup drill", "Done at 10:00");
                    }

                    Assert.True(TestVessel.WaitFor(() => tray.GetServerStatus().TotalMessageCount == 1));
                    using (var imap = new ImapClient())
                    {
                        imap.Connect("127.0.0.1", (int)ports[2], SecureSocketOptions.None);
                        imap.Authenticate(TestVessel.Bob, TestVessel.Password);
                        imap.Inbox.Open(FolderAccess.ReadOnly);
                        Assert.True(TestVessel.WaitFor(() => imap.Inbox.Search(SearchQuery.SubjectContains("Backup drill")).Count == 1, 5));
                    }
                }
                finally
                {
                    tray.SetBackupMode(false);
                }
            }
        }

        /// <summary>
        /// The service instance the server's TrayAgentServiceHandler hosts (its host's singleton).
        /// </summary>
        private static TrayAgentService Hosted(TestVessel vessel)
        {
            var host = typeof(TrayAgentServiceHandler).GetField("_serviceHost", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(vessel.Manager.TrayAgentServiceHandler);
            return (TrayAgentService)host.GetType().GetProperty("SingletonInstance").GetValue(host);
        }

        /// <summary>
        /// The value as the other end of the pipe gets it (WCF's data contract serializer).
        /// </summary>
        private static T Piped<T>(T value)
        {
            var serializer = new DataContractSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                stream.Position = 0;
                return (T)serializer.ReadObject(stream);
            }
        }

        private static bool StatusSince(DateTime since, string text)
        {
            var messages = VesselServerStatus.Instance.Messages;
            lock (messages)
            {
                return messages.Any(m => m.TimeStamp >= since && m.Text == text);
            }
        }

        private static bool Accepts(uint port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, (int)port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// A mail API on 127.0.0.1 that refuses every request with 403, so a configuration
        /// download ends there and never tries the built-in backup addresses.
        /// </summary>
        private sealed class RefusingMailApi : IDisposable
        {
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

            public RefusingMailApi()
            {
                this._listener.Start();
                this.BaseUrl = $"http://127.0.0.1:{((IPEndPoint)this._listener.LocalEndpoint).Port}/mailapi/";
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            using (var client = this._listener.AcceptTcpClient())
                            using (var reader = new StreamReader(client.GetStream()))
                            {
                                for (string line; !string.IsNullOrEmpty(line = reader.ReadLine());)
                                {
                                    if (line.StartsWith("Authorization: Basic "))
                                    {
                                        this.LastUser = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(21))).Split(':')[0];
                                    }
                                }

                                var answer = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                                client.GetStream().Write(answer, 0, answer.Length);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // stopped
                    }
                }) { IsBackground = true }.Start();
            }

            public string BaseUrl { get; }

            public string LastUser { get; private set; }

            public void Dispose()
            {
                this._listener.Stop();
            }
        }
    }
}
