using System;

namespace GaldaTro.Terminals
{
    /// <summary>
    /// Line-oriented text session over a network stream. Reads block the caller until a termination
    /// rule is met.
    /// </summary>
    public interface ITelnet : IDisposable
    {
        /// <summary>
        /// Connect to an IP network host.
        /// </summary>
        /// <param name="hostname">
        /// The hostname.
        /// </param>
        /// <param name="port">
        /// The port.
        /// </param>
        void Connect(string hostname, int port);
        
        /// <summary>
        /// Connect to a device over RS-232 port (Serial port).
        /// </summary>
        /// <param name="portname">
        /// The port name.
        /// </param>
        /// <param name="portConfiguration">
        /// Serial port configuration
        /// </param>
        void ConnectSerial(string portname, string portConfiguration);
        
        /// <summary>
        /// Disconnect.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Event handler on log messages.
        /// </summary>
        EventHandler<LogLineEventArgs> LogMessage { get; set; }

        /// <summary>
        /// Whether or not we are connected.
        /// </summary>
        bool Connected { get; }

        /// <summary>
        /// Read the data in the stream.
        /// </summary>
        /// <param name="command">
        /// The command that elicited the response being read.
        /// </param>
        /// <param name="removeEcho">
        /// Whether or not to remove the command that echoed before the response.
        /// </param>
        /// <param name="termination">
        /// An optional regular expression.  If it matches a response being read, reading stops.
        /// </param>
        /// <param name="maxInterrupts">
        /// An optional maximum number of times to wait when there is no data available while reading.
        /// </param>
        /// <returns>
        /// The data read from the stream.
        /// </returns>
        string Read(string command = null, bool removeEcho = true, string termination = null, int maxInterrupts = 0);
        
        /// <summary>
        /// Write a line to the stream.
        /// </summary>
        /// <param name="s">
        /// The string to write.
        /// </param>
        void WriteLine(string s);
    }
}
