// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the server side of the SASL LOGIN mechanism.

using System;
using System.Text;

namespace LumiSoft.Net.AUTH
{
    /// <summary>
    /// SASL LOGIN: the server asks "Username:" and then "Password:".
    /// </summary>
    public class AUTH_SASL_ServerMechanism_Login : AUTH_SASL_ServerMechanism
    {
        private int step;

        /// <summary>
        /// Initializes the mechanism.
        /// </summary>
        /// <param name="requireSSL">Whether the mechanism may only be offered on a secured connection.</param>
        public AUTH_SASL_ServerMechanism_Login(bool requireSSL)
            : base(requireSSL)
        {
        }

        /// <summary>
        /// Raised to check the user name and password.
        /// </summary>
        public event EventHandler<AUTH_e_Authenticate> Authenticate;

        /// <inheritdoc />
        public override string Name => "LOGIN";

        /// <inheritdoc />
        internal override void Reset()
        {
            base.Reset();
            this.step = 0;
        }

        /// <inheritdoc />
        internal override byte[] Continue(byte[] clientResponse)
        {
            switch (this.step++)
            {
                case 0:
                    if (clientResponse == null || clientResponse.Length == 0)
                    {
                        return Encoding.ASCII.GetBytes("Username:");
                    }

                    // An initial response carries the user name.
                    this.step++;
                    this.UserName = Encoding.UTF8.GetString(clientResponse);
                    return Encoding.ASCII.GetBytes("Password:");

                case 1:
                    this.UserName = Encoding.UTF8.GetString(clientResponse);
                    return Encoding.ASCII.GetBytes("Password:");

                default:
                    var e = new AUTH_e_Authenticate(this.UserName, Encoding.UTF8.GetString(clientResponse));
                    this.Authenticate?.Invoke(this, e);
                    this.Complete(e.IsAuthenticated);
                    return null;
            }
        }
    }
}
