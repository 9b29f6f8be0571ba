// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the base of the server-side SASL mechanisms.

namespace LumiSoft.Net.AUTH
{
    /// <summary>
    /// A server-side SASL mechanism (RFC 4422). A session keeps one instance per mechanism and runs one
    /// exchange at a time through it.
    /// </summary>
    public abstract class AUTH_SASL_ServerMechanism
    {
        /// <summary>
        /// Initializes the mechanism.
        /// </summary>
        /// <param name="requireSSL">Whether the mechanism may only be offered on a secured connection.</param>
        protected AUTH_SASL_ServerMechanism(bool requireSSL)
        {
            this.RequireSSL = requireSSL;
        }

        /// <summary>
        /// Gets the mechanism name as used in capability lists and AUTHENTICATE (e.g. "PLAIN").
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Gets whether the mechanism may only be offered on a secured connection.
        /// </summary>
        internal bool RequireSSL { get; }

        /// <summary>
        /// Gets whether the current exchange has ended.
        /// </summary>
        internal bool IsCompleted { get; private protected set; }

        /// <summary>
        /// Gets whether the ended exchange authenticated the user.
        /// </summary>
        internal bool IsAuthenticated { get; private protected set; }

        /// <summary>
        /// Gets the user name the client gave.
        /// </summary>
        internal string UserName { get; private protected set; }

        /// <summary>
        /// Starts a new exchange.
        /// </summary>
        internal virtual void Reset()
        {
            this.IsCompleted = false;
            this.IsAuthenticated = false;
            this.UserName = null;
        }

        /// <summary>
        /// Takes the next client response and returns the next server challenge. On the first step
        /// <paramref name="clientResponse"/> is the initial response, or null when the client sent none.
        /// When the exchange has ended, <see cref="IsCompleted"/> is set and the return value is ignored.
        /// </summary>
        internal abstract byte[] Continue(byte[] clientResponse);

        /// <summary>
        /// Ends the exchange.
        /// </summary>
        private protected void Complete(bool authenticated)
        {
            this.IsCompleted = true;
            this.IsAuthenticated = authenticated;
        }
    }
}
