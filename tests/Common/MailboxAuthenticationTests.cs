using System.Linq;
using System.Security.Cryptography;
using System.Text;
using GaldaTro.Orilla.Common.Models.Configuration;
using Xunit;

namespace GaldaTro.Orilla.Tests.Common
{
    /// <summary>
    /// How the mail servers find and authenticate a mailbox in the configuration, and which
    /// recipients it may send to.
    /// </summary>
    public class MailboxAuthenticationTests
    {
        private readonly OrillaVesselServerConfiguration _configuration;
        private readonly OrillaVesselServerConfigurationTenantMailbox _captain;
        private readonly OrillaVesselServerConfigurationTenantMailbox _cook;

        public MailboxAuthenticationTests()
        {
            DataRoot.Ensure();
            var tenant = new OrillaVesselServerConfigurationTenant { TenantUid = 7, Enabled = true };
            this._captain = new OrillaVesselServerConfigurationTenantMailbox { MailboxUid = 11, PrimaryAccount = "captain@ship.example", Aliases = new[] { "master@ship.example" }, Enabled = true, Password = "captain-secret" };
            this._cook = new OrillaVesselServerConfigurationTenantMailbox { MailboxUid = 12, PrimaryAccount = "cook@ship.example", Enabled = true, InternalSendingOnly = true, Password = "cook-secret" };
            tenant.Mailboxes.Add(this._captain);
            tenant.Mailboxes.Add(this._cook);
            this._configuration = new OrillaVesselServerConfiguration { Tenant = tenant };
        }

        [Fact]
        public void PlainLoginAndLookupsMatchAddressesAndAliases()
        {
            Assert.True(this._configuration.TryFindMailbox("MASTER@ship.example", "captain-secret", out var tenant, out var mailbox));
            Assert.Same(this._captain, mailbox);
            Assert.Same(this._configuration.Tenant, tenant);

            // A wrong password still names the mailbox, but fails.
            Assert.False(this._configuration.TryFindMailbox("cook@ship.example", "captain-secret", out _, out mailbox));
            Assert.Same(this._cook, mailbox);
            Assert.False(this._configuration.TryFindMailbox("nobody@ship.example", "x", out _, out mailbox));
            Assert.Null(mailbox);

            Assert.True(this._configuration.TryFindMailboxBySearchString("Cook@Ship.Example", out mailbox, out _));
            Assert.Same(this._cook, mailbox);
            Assert.True(this._configuration.FindAccount("master@ship.example", out _, out var accounts));
            Assert.Same(this._captain, accounts.Single());
            Assert.False(this._configuration.FindAccount("purser@ship.example", out _, out accounts));
        }

        [Fact]
        public void CramMd5ResponseIdentifiesTheMailbox()
        {
            const string challenge = "<1896.697170952@ship.example>";

            Assert.True(this._configuration.TryFindMailboxByCramMd5Response(challenge, Respond("cook@ship.example", "cook-secret", challenge), out _, out var mailbox));
            Assert.Same(this._cook, mailbox);
            Assert.False(this._configuration.TryFindMailboxByCramMd5Response(challenge, Respond("cook@ship.example", "guess", challenge), out _, out mailbox));
            Assert.Null(mailbox);
        }

        [Fact]
        public void SendingPermissionsFollowDomainsAndInternalOnly()
        {
            var tenant = this._configuration.Tenant;

            Assert.Equal(RecipientAllowedSendingPermission.NeedsAuthentication, this._configuration.GetSendingPermissions(tenant, null, null, "cook@ship.example", out _));
            Assert.Equal(RecipientAllowedSendingPermission.AllowedInternal, this._configuration.GetSendingPermissions(tenant, this._cook, null, "captain@ship.example", out _));
            Assert.Equal(RecipientAllowedSendingPermission.DeniedLocalOnly, this._configuration.GetSendingPermissions(tenant, this._cook, null, "office@shore.example", out _));
            Assert.Equal(RecipientAllowedSendingPermission.AllowedExternal, this._configuration.GetSendingPermissions(tenant, this._captain, null, "office@shore.example", out _));
        }

        /// <summary>
        /// The client's CRAM-MD5 answer (RFC 2195): "user hex(HMAC-MD5(password, challenge))".
        /// </summary>
        private static byte[] Respond(string user, string password, string challenge)
        {
            using (var hmac = new HMACMD5(Encoding.ASCII.GetBytes(password)))
            {
                var digest = string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(challenge)).Select(b => b.ToString("x2")));
                return Encoding.ASCII.GetBytes(user + " " + digest);
            }
        }
    }
}
