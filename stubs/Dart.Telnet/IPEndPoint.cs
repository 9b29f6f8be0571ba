// Replacement of the members of the third-party (PowerTCP) telnet client that 008 calls: a host name and port.
namespace Dart.Telnet
{
    /// <summary>
    /// A remote host, given by name or address, and a TCP port.
    /// </summary>
    public class IPEndPoint
    {
        /// <summary>
        /// Create an end point for the specified host.
        /// </summary>
        /// <param name="hostNameOrAddress">
        /// The host name or IP address.
        /// </param>
        public IPEndPoint(string hostNameOrAddress)
        {
            this.HostNameOrAddress = hostNameOrAddress;
        }

        /// <summary>
        /// The host name or IP address.
        /// </summary>
        public string HostNameOrAddress { get; }

        /// <summary>
        /// The TCP port.
        /// </summary>
        public int Port { get; set; }
    }
}
