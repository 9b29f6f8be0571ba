using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Handlers;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.FileManifests;
using GaldaTro.Orilla.Common.Models.Messages;
using GaldaTro.Orilla.Tests.Server;
using MailKit;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;
using Xunit;

namespace GaldaTro.Orilla.Tests.Pop3
{
    /// <summary>
    /// POP3 retrieval with the mail client a user would use (MailKit), against the "Pop3Host"
    /// listener of a server started as the console starts it.
    /// </summary>
    public class Pop3RetrievalTests
    {
        [Fact]
        public void StlsLoginListRetrieveTopAndDeleteReportToShore()
        {
            using (var vessel = new TestVessel(tenant => tenant.Mailboxes[0].SendMessageUpdates = true))
            {
                // several send buffers long, with dot lines to stuff across their edges
                string text = string.Concat(Enumerable.Range(0, 4000).Select(i => $".{i} berth 4 from 0600\r\n"));
                string berth = Deliver(vessel, "Berth assignment", text);
                string fuel = Deliver(vessel, "Fuel order", "Order 200 t MGO.");

                var wire = new MemoryStream();
                using (var client = Connect(vessel, SecureSocketOptions.StartTls, new ProtocolLogger(wire, true)))
                {
                    Assert.True(client.IsSecure);
                    client.Authenticate(TestVessel.Alice, TestVessel.Password); // APOP, the greeting has a timestamp
                    Assert.Equal(2, client.GetMessageCount());

                    var uids = client.GetMessageUids();
                    int b = uids.IndexOf(Uid(berth)), f = uids.IndexOf(Uid(fuel));
                    Assert.Equal(new[] { 0, 1 }, new[] { b, f }.OrderBy(i => i));
                    Assert.Equal(new FileInfo(fuel).Length, client.GetMessageSizes()[f]);
                    Assert.Equal("Fuel order", client.GetMessageHeaders(f)[HeaderId.Subject]);

                    var message = client.GetMessage(b);
                    Assert.Equal("Berth assignment", message.Subject);
                    Assert.Equal(text.Replace("\r\n", "\n"), message.TextBody.Replace("\r\n", "\n"));

                    client.DeleteMessage(b);
                    client.Disconnect(true);
                }

                // POP3 lines end in CRLF, multi-line answers too, whatever the platform's newline
                Assert.DoesNotMatch("[^\r]\n", Encoding.ASCII.GetString(wire.ToArray()));
                Assert.False(File.Exists(berth) || File.Exists(berth + ".manifest.json"));
                var messages = Dequeue(vessel);
                Assert.Equal(1, messages.Count(m => m.Name == "SetRetrieved"));
                var deleted = Assert.IsType<SetDeletedPayload>(Assert.Single(messages, m => m.Name == "SetDeleted").Payload);
                Assert.Equal(1, deleted.MailboxUid);

                // USER/PASS, over TLS that the server tells from the first byte
                using (var client = Connect(vessel, SecureSocketOptions.SslOnConnect))
                {
                    client.Capabilities &= ~Pop3Capabilities.Apop;
                    client.Authenticate(TestVessel.Alice, TestVessel.Password);
                    Assert.Equal(Uid(fuel), client.GetMessageUid(0));
                    client.Disconnect(true);
                }

                // an empty message file comes as an empty message, and the session goes on
                string empty = Deliver(vessel, "Empty", "");
                File.WriteAllBytes(empty, new byte[0]);
                using (var client = Connect(vessel, SecureSocketOptions.None))
                {
                    client.Timeout = 10000;
                    client.Authenticate(TestVessel.Alice, TestVessel.Password);
                    using (var stream = client.GetStream(client.GetMessageUids().IndexOf(Uid(empty))))
                    {
                        Assert.Equal(0, stream.Length);
                    }

                    Assert.Equal(2, client.GetMessageCount());
                }
            }
        }

        [Fact]
        public void RefusedLoginsAndTheForcedShoreCheckOfAnOutlookSyncMailbox()
        {
            using (var vessel = new TestVessel(tenant =>
            {
                tenant.Mailboxes[1].Enabled = false;
                tenant.Mailboxes[0].AccountType = 4;
                tenant.ServerSettings.ShoreServer.IntervalSeconds = 0;
            }))
            {
                var watch = new Stopwatch();
                using (var client = Connect(vessel, SecureSocketOptions.None))
                {
                    watch.Start();
                    // APOP fails at once, the USER/PASS retry right after it waits out the delay
                    Assert.Throws<AuthenticationException>(() => client.Authenticate(TestVessel.Alice, "wrong"));
                    Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(5), watch.Elapsed.ToString());
                    Assert.Throws<AuthenticationException>(() => client.Authenticate(TestVessel.Bob, TestVessel.Password));
                }

                // a second login within 10 s of an Outlook sync mailbox lets the next shore check run at once
                string outQueue = OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueFolder(vessel.TenantUid);
                Assert.True(TaskHelpers.TryLock("OrillaClient", outQueue, out var taskInfo));
                taskInfo.UnLock(TimeSpan.FromHours(1));
                for (int login = 0; login < 2; login++)
                {
                    Assert.False(taskInfo.IsExpired());
                    using (var client = Connect(vessel, SecureSocketOptions.None))
                    {
                        watch.Restart();
                        client.Authenticate(TestVessel.Alice, TestVessel.Password);
                        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(2), watch.Elapsed.ToString());
                        client.Disconnect(true);
                    }
                }

                Assert.True(taskInfo.IsExpired());
            }
        }

        [Fact]
        public void ImplicitTlsAndAPortChangeRebindsTheListener()
        {
            using (var vessel = new TestVessel(tenant => tenant.ServerSettings.VesselServer.Pop3Server.SecurityType = 2))
            {
                Deliver(vessel, "Crew change", "Two joiners at noon.");
                using (var client = Connect(vessel, SecureSocketOptions.SslOnConnect))
                {
                    client.Authenticate(TestVessel.Alice, TestVessel.Password);
                    Assert.Equal("Crew change", client.GetMessage(0).Subject);
                    client.Disconnect(true);
                }

                // as the tray agent changes the settings: a copy (as it comes over the wire), changed, then Update
                int port = TestVessel.FreePort();
                var settings = vessel.Configuration.ToJson().FromJson<OrillaVesselServerConfiguration>();
                settings.Tenant.ServerSettings.VesselServer.Pop3Server.Port = (uint)port;
                vessel.Configuration.Update(settings);

                Assert.True(TestVessel.WaitFor(() => CanConnect(port), 10));
                Assert.True(TestVessel.WaitFor(() => !CanConnect((int)vessel.Tenant.ServerSettings.VesselServer.Pop3Server.Port), 10));
                using (var client = new Pop3Client { ServerCertificateValidationCallback = (s, c, h, e) => true })
                {
                    client.Connect("127.0.0.1", port, SecureSocketOptions.SslOnConnect);
                    client.Authenticate(TestVessel.Bob, TestVessel.Password);
                    Assert.Equal(0, client.Count);
                }
            }
        }

        private static Pop3Client Connect(TestVessel vessel, SecureSocketOptions options, IProtocolLogger logger = null)
        {
            var client = new Pop3Client(logger ?? new NullProtocolLogger()) { ServerCertificateValidationCallback = (s, c, h, e) => true };
            client.Connect("127.0.0.1", (int)vessel.Tenant.ServerSettings.VesselServer.Pop3Server.Port, options);
            return client;
        }

        private static bool CanConnect(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Puts a message and its manifest into Alice's inbox, as mail routing leaves them, and
        /// returns the content file's path.
        /// </summary>
        private static string Deliver(TestVessel vessel, string subject, string text)
        {
            var message = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = text } };
            message.From.Add(MailboxAddress.Parse("harbour@port.example"));
            message.To.Add(MailboxAddress.Parse(TestVessel.Alice));

            string path = Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantInboxFolder(vessel.TenantUid, 1), Guid.NewGuid().ToString("N") + ".content.msg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            message.WriteTo(new FormatOptions { NewLineFormat = NewLineFormat.Dos }, path);
            new MessageFileManifest { MessageId = message.MessageId, Subject = subject, MailboxAddress = TestVessel.Alice, Inbound = true }.ToJsonFile(path + ".manifest.json");
            return path;
        }

        private static string Uid(string contentFile)
        {
            return Path.GetFileName(contentFile).Replace(".content.msg", "");
        }

        private static List<Message> Dequeue(TestVessel vessel)
        {
            var messages = new List<Message>();
            while (VesselServerMessageOutQueue.Instance.TryDequeueMessage(vessel.Configuration.Tenant, out Message message))
            {
                messages.Add(message);
            }

            return messages;
        }
    }
}
