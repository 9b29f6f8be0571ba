using System.IO;
using System.Linq;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using Xunit;

namespace GaldaTro.Orilla.Tests.Common
{
    /// <summary>
    /// The vessel configuration file in the data root: a hand-written file (the names the shore
    /// sends) loads through the .bak fallback, and a download merges into the loaded instances.
    /// Tests that write the data root's configuration share one collection, so they never run at
    /// the same time.
    /// </summary>
    [Collection("VesselDataRoot")]
    public class VesselConfigurationTests
    {
        private const string FileName = "GaldaTro.Orilla.Vessel.Server.Configuration.json";

        private readonly string _root = DataRoot.Ensure();

        [Fact]
        public void BrokenFileFallsBackToBakAndIsRewritten()
        {
            var file = Path.Combine(this._root, FileName);
            var json = @"{ ""settingsType"": ""Orilla Client Settings"", ""tenant"": { ""tenantUid"": 7, ""enabled"": true,
                ""serverSettings"": {
                  ""settings"": { ""baseUrl"": ""http://127.0.0.1:1/mailapi/"", ""username"": ""vessel7"", ""encryptedPassword"": """ + OrillaSecurityHelper.Encrypt("api-secret", "vessel7") + @""", ""intervalSeconds"": 300 },
                  ""shoreServer"": { ""address"": ""127.0.0.1"", ""port"": 41337, ""intervalSeconds"": 600, ""autoConnectForOutgoingMessagesThreshold"": 1 },
                  ""vesselServer"": { ""smtpServer"": { ""port"": 2525, ""securityType"": 0 }, ""pop3Server"": { ""port"": 1110, ""softDisabled"": true } } },
                ""mailboxes"": [ { ""mailboxUid"": 11, ""primaryAccount"": ""captain@ship.example"", ""aliases"": [ ""master@ship.example"" ], ""enabled"": true,
                  ""encryptedPassword"": """ + OrillaSecurityHelper.Encrypt("box-secret", "captain@ship.example") + @""",
                  ""outfilter"": { ""cycle"": ""daily"", ""limit_bytes"": 0, ""limit_messages"": 5 },
                  ""outboundPrioritySettings"": { ""priority_maximum_size"": 1000, ""use_message_priority"": true } } ] } }";
            File.WriteAllText(file, "{ broken");
            File.WriteAllText(file + ".bak", json);
            try
            {
                var tenant = new AutoLoadedOrillaVesselServerConfiguration().Tenant;

                Assert.Equal(7, tenant.TenantUid);
                var settings = tenant.ServerSettings;
                Assert.Equal("api-secret", settings.Settings.Password);
                Assert.Equal(300u, settings.Settings.IntervalSeconds);
                Assert.Equal("127.0.0.1", settings.ShoreServer.Address);
                Assert.Equal(41337u, settings.ShoreServer.Port);
                Assert.Equal(1u, settings.ShoreServer.AutoConnectForOutgoingMessagesThreshold);
                Assert.Equal(2525u, settings.VesselServer.SmtpServer.Port);
                // Fields missing from the file keep the defaults of the section.
                Assert.True(settings.VesselServer.SmtpServer.Enabled);
                Assert.True(settings.VesselServer.Pop3Server.SoftDisabled);

                Assert.True(tenant.TryFindMailbox("Master@Ship.example", out var mailbox));
                Assert.Equal("box-secret", mailbox.Password);
                Assert.True(mailbox.HasMessagingLimit());
                Assert.Equal(1000, mailbox.OutboundPrioritySettings.priority_maximum_size);

                // Save rewrote the broken file from the loaded configuration.
                Assert.Equal(11, File.ReadAllText(file).FromJson<OrillaVesselServerConfiguration>().Tenant.Mailboxes.Single().MailboxUid);
            }
            finally
            {
                File.Delete(file);
                File.Delete(file + ".bak");
            }
        }

        [Fact]
        public void DownloadMergesIntoLoadedInstancesAndKeepsCredentials()
        {
            var configuration = new OrillaVesselServerConfiguration { Tenant = new OrillaVesselServerConfigurationTenant { TenantUid = 7 } };
            var settings = configuration.Tenant.ServerSettings.Settings;
            settings.Username = "vessel7";
            settings.Password = "api-secret";
            var captain = new OrillaVesselServerConfigurationTenantMailbox { MailboxUid = 11, PrimaryAccount = "captain@ship.example", Name = "Captain" };
            configuration.Tenant.Mailboxes.Add(captain);
            configuration.Tenant.Mailboxes.Add(new OrillaVesselServerConfigurationTenantMailbox { MailboxUid = 12, PrimaryAccount = "cook@ship.example" });

            var download = new OrillaVesselServerConfiguration { Tenant = new OrillaVesselServerConfigurationTenant { TenantUid = 7, Enabled = true } };
            download.Tenant.ServerSettings.Settings.BaseUrl = "http://127.0.0.1:2/mailapi/";
            download.Tenant.ServerSettings.ShoreServer.Port = 41337;
            download.Tenant.Mailboxes.Add(new OrillaVesselServerConfigurationTenantMailbox { MailboxUid = 11, PrimaryAccount = "captain@ship.example", Name = "Master" });
            download.Tenant.Mailboxes.Add(new OrillaVesselServerConfigurationTenantMailbox { MailboxUid = 13, PrimaryAccount = "chief@ship.example" });

            configuration.Update(download);

            var tenant = configuration.Tenant;
            Assert.True(tenant.Enabled);
            Assert.Same(captain, tenant.Mailboxes.Single(m => m.MailboxUid == 11));
            Assert.Equal("Master", captain.Name);
            Assert.Equal(new long[] { 11, 13 }, tenant.Mailboxes.Select(m => m.MailboxUid).OrderBy(u => u).ToArray());
            Assert.Same(settings, tenant.ServerSettings.Settings);
            Assert.Equal("http://127.0.0.1:2/mailapi/", settings.BaseUrl);
            Assert.Equal(41337u, tenant.ServerSettings.ShoreServer.Port);
            // A download without credentials keeps the stored ones.
            Assert.Equal("vessel7", settings.Username);
            Assert.Equal("api-secret", settings.Password);
        }
    }
}
