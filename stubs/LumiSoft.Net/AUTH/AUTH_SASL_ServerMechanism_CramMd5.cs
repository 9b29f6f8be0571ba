// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the server side of SASL CRAM-MD5 (RFC 2195).

using System;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace LumiSoft.Net.AUTH
{
    /// <summary>
    /// SASL CRAM-MD5: the server sends a unique challenge, the client answers "user HEX(HMAC-MD5(password, challenge))".
    /// </summary>
    public class AUTH_SASL_ServerMechanism_CramMd5 : AUTH_SASL_ServerMechanism
    {
        private string challenge;

        /// <summary>
        /// Initializes the mechanism.
        /// </summary>
        /// <param name="requireSSL">Whether the mechanism may only be offered on a secured connection.</param>
        public AUTH_SASL_ServerMechanism_CramMd5(bool requireSSL)
            : base(requireSSL)
        {
        }

        /// <summary>
        /// Raised to get the stored password of the user.
        /// </summary>
        public event EventHandler<AUTH_e_UserInfo> GetUserInfo;

        /// <inheritdoc />
        public override string Name => "CRAM-MD5";

        /// <inheritdoc />
        internal override void Reset()
        {
            base.Reset();
            this.challenge = null;
        }

        /// <inheritdoc />
        internal override byte[] Continue(byte[] clientResponse)
        {
            if (this.challenge == null)
            {
                this.challenge = "<" + Guid.NewGuid().ToString("N") + "." + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + "@" + Dns.GetHostName() + ">";
                return Encoding.ASCII.GetBytes(this.challenge);
            }

            string response = Encoding.UTF8.GetString(clientResponse ?? new byte[0]);
            int space = response.LastIndexOf(' ');
            if (space <= 0)
            {
                this.Complete(false);
                return null;
            }

            this.UserName = response.Substring(0, space);
            var e = new AUTH_e_UserInfo(this.UserName);
            this.GetUserInfo?.Invoke(this, e);
            if (!e.UserExists || e.Password == null)
            {
                this.Complete(false);
                return null;
            }

            using (var hmac = new HMACMD5(Encoding.UTF8.GetBytes(e.Password)))
            {
                string expected = AUTH_Utils.ToHex(hmac.ComputeHash(Encoding.ASCII.GetBytes(this.challenge)));
                this.Complete(string.Equals(expected, response.Substring(space + 1), StringComparison.OrdinalIgnoreCase));
            }

            return null;
        }
    }
}
