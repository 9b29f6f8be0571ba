// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the server side of SASL PLAIN (RFC 4616).

using System;
using System.Text;

namespace LumiSoft.Net.AUTH
{
    /// <summary>
    /// SASL PLAIN: the client sends "[authzid] NUL authcid NUL password" in one message.
    /// </summary>
    public class AUTH_SASL_ServerMechanism_Plain : AUTH_SASL_ServerMechanism
    {
        /// <summary>
        /// Initializes the mechanism.
        /// </summary>
        /// <param name="requireSSL">Whether the mechanism may only be offered on a secured connection.</param>
        public AUTH_SASL_ServerMechanism_Plain(bool requireSSL)
            : base(requireSSL)
        {
        }

        /// <summary>
        /// Raised to check the user name and password.
        /// </summary>
        public event EventHandler<AUTH_e_Authenticate> Authenticate;

        /// <inheritdoc />
        public override string Name => "PLAIN";

        /// <inheritdoc />
        internal override byte[] Continue(byte[] clientResponse)
        {
            if (clientResponse == null)
            {
                return new byte[0];
            }

            string[] parts = Encoding.UTF8.GetString(clientResponse).Split('\0');
            if (parts.Length != 3 || (parts[0].Length > 0 && parts[0] != parts[1]))
            {
                this.Complete(false);
                return null;
            }

            this.UserName = parts[1];
            var e = new AUTH_e_Authenticate(parts[1], parts[2]);
            this.Authenticate?.Invoke(this, e);
            this.Complete(e.IsAuthenticated);
            return null;
        }
    }
}
