using System.Linq;
using System.Text;
using AsyncSocketHandlerLib.Arguments;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using Xunit;

namespace GaldaTro.Orilla.Tests.Common
{
    /// <summary>
    /// Stored passwords and the shore server's check of a connecting vessel.
    /// </summary>
    public class SecurityTests
    {
        public SecurityTests()
        {
            DataRoot.Ensure();
        }

        [Fact]
        public void PasswordsAreStoredEncryptedWithTheAccountName()
        {
            var mailbox = new OrillaVesselServerConfigurationTenantMailbox { PrimaryAccount = "cook@ship.example", Password = "pässword 1" };

            Assert.DoesNotContain("pässword", mailbox.EncryptedPassword);
            Assert.Equal("pässword 1", mailbox.Password);
            Assert.Equal("pässword 1", OrillaSecurityHelper.Decrypt(mailbox.EncryptedPassword, "cook@ship.example"));
            // The account name is part of the key material: another name gives another text.
            Assert.NotEqual(mailbox.EncryptedPassword, OrillaSecurityHelper.Encrypt("pässword 1", "captain@ship.example"));
        }

        [Fact]
        public void ShoreAuthenticatesAVesselByItsCredentialHash()
        {
            var vessel = new OrillaVesselServerConfigurationTenant { TenantUid = 7 };
            vessel.ServerSettings.Settings.BaseUrl = "http://127.0.0.1:1/mailapi/";
            vessel.ServerSettings.Settings.Username = "vessel7";
            vessel.ServerSettings.Settings.Password = "api-secret";
            var shoreTenant = new OrillaShoreServerConfigurationTenant { ClientConfiguration = vessel };
            var shore = new OrillaShoreServerConfiguration();
            shore.Tenants.Add(new OrillaShoreServerConfigurationTenant { ClientConfiguration = new OrillaVesselServerConfigurationTenant { TenantUid = 8 } });
            shore.Tenants.Add(shoreTenant);

            Assert.Equal(AuthenticationResult.Succeeded, shore.AuthenticateClient(Hello("vessel7", "api-secret"), out var tenant));
            Assert.Same(shoreTenant, tenant);
            Assert.Equal(AuthenticationResult.BadCredentials, shore.AuthenticateClient(Hello("vessel7", "guess"), out tenant));
            Assert.Null(tenant);
        }

        /// <summary>
        /// What a vessel sends: SHA-256 of "username_password_clientsettings-url", then its machine
        /// information as JSON.
        /// </summary>
        private static byte[] Hello(string username, string password)
        {
            var url = OrillaConfigurationUrlHelper.GetEndPointUrl("clientsettings", "http://127.0.0.1:1/mailapi/");
            return HashHelper.GetSha256BytesOfString($"{username}_{password}_{url}", null).Concat(Encoding.UTF8.GetBytes("{\"machineName\":\"ship\"}")).ToArray();
        }
    }
}
