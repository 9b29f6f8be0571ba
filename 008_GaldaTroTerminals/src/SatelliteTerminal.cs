using System.Net;

namespace GaldaTro.Terminals
{
    /// <summary>
    /// Base of the terminal drivers: sends AT commands through the session and logs progress.
    /// </summary>
    public abstract class SatelliteTerminal : ISatelliteTerminal
    {
        private readonly ITelnet _telnet;
        private readonly ILogger _logger;

        /// <summary>
        /// Create a terminal driver.
        /// </summary>
        /// <param name="telnet">
        /// The session to the terminal; the caller connects and disconnects it.
        /// </param>
        /// <param name="logger">
        /// The logger, or null for no logging.
        /// </param>
        protected SatelliteTerminal(ITelnet telnet, ILogger logger)
        {
            this._telnet = telnet;
            this._logger = logger;
        }

        /// <inheritdoc />
        public abstract int DefaultPort { get; }

        /// <inheritdoc />
        public abstract string DefaultAddress { get; }

        /// <inheritdoc />
        public abstract IPAddress ActivateConnection(string apn, int profileId, string username, string password);

        /// <inheritdoc />
        public abstract bool DeactivateConnection(int profileId);

        /// <inheritdoc />
        public abstract string GetFirmwareVersion();

        /// <inheritdoc />
        public abstract string GetGpsInformation();

        /// <inheritdoc />
        public abstract IPAddress GetIPAddress();

        /// <summary>
        /// Send a command and read the response up to the termination expression.
        /// </summary>
        /// <param name="command">
        /// The command to send.
        /// </param>
        /// <param name="termination">
        /// A regular expression that ends the read when the response matches it.
        /// </param>
        /// <returns>
        /// The response with line endings normalized and the command echo removed; empty when nothing arrived.
        /// </returns>
        protected string ExecuteTelnetCommand(string command, string termination)
        {
            this._telnet.WriteLine(command);

            return this._telnet.Read(command, true, termination) ?? string.Empty;
        }

        /// <summary>
        /// Log a line of message.
        /// </summary>
        /// <param name="format">
        /// The message to log.
        /// </param>
        /// <param name="args">
        /// The arguments of the format string.
        /// </param>
        protected void LogLine(string format, params object[] args)
        {
            if (this._logger != null)
            {
                this._logger.LogLine(format, args);
            }
        }
    }
}
