// Replacement of the members of the third-party (PowerTCP) telnet client that 008 calls: what a session connects to.
namespace Dart.Telnet
{
    /// <summary>
    /// The parameters of a TCP session.
    /// </summary>
    public class TcpSession
    {
        /// <summary>
        /// Create a session to the specified end point.
        /// </summary>
        /// <param name="remoteEndPoint">
        /// The remote end point.
        /// </param>
        public TcpSession(IPEndPoint remoteEndPoint)
        {
            this.RemoteEndPoint = remoteEndPoint;
        }

        /// <summary>
        /// The remote end point.
        /// </summary>
        public IPEndPoint RemoteEndPoint { get; }
    }
}
