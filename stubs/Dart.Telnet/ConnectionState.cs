// Replacement of the members of the third-party (PowerTCP) telnet client that 008 calls: the session state.
namespace Dart.Telnet
{
    /// <summary>
    /// The state of a telnet session.
    /// </summary>
    public enum ConnectionState
    {
        /// <summary>
        /// No connection is open.
        /// </summary>
        Disconnected = 0,

        /// <summary>
        /// The TCP connection is open.
        /// </summary>
        Connected
    }
}
