// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: one listen endpoint of a server.

using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace LumiSoft.Net
{
    /// <summary>
    /// One listen endpoint of a server.
    /// </summary>
    public class IPBindInfo
    {
        /// <summary>
        /// Initializes a new endpoint.
        /// </summary>
        /// <param name="hostName">Host name of the endpoint (informational).</param>
        /// <param name="protocol">Transport protocol; only TCP exists.</param>
        /// <param name="ip">Local address to listen on.</param>
        /// <param name="port">Local port to listen on.</param>
        /// <param name="sslMode">Connection security; only plain connections exist.</param>
        /// <param name="certificate">Server certificate; unused with plain connections.</param>
        public IPBindInfo(string hostName, BindInfoProtocol protocol, IPAddress ip, int port, SslMode sslMode, X509Certificate2 certificate)
        {
            this.IP = ip;
            this.Port = port;
        }

        /// <summary>
        /// Gets the local address to listen on.
        /// </summary>
        internal IPAddress IP { get; }

        /// <summary>
        /// Gets the local port to listen on.
        /// </summary>
        internal int Port { get; }
    }
}
