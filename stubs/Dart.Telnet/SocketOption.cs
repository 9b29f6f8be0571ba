// Replacement of the members of the third-party (PowerTCP) telnet client that 008 calls: socket options.
namespace Dart.Telnet
{
    /// <summary>
    /// Options applied to the socket when a session connects.
    /// </summary>
    public class SocketOption
    {
        /// <summary>
        /// The receive time-out in milliseconds (0 waits forever).
        /// </summary>
        public int ReceiveTimeout { get; set; }
    }
}
