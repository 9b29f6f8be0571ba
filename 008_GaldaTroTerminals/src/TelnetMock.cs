using System;
using System.Collections.Generic;

namespace GaldaTro.Terminals
{
    /// <summary>
    /// A session that contacts no terminal: each command gets its canned response (ERROR when it has none).
    /// Used while debugging.
    /// </summary>
    public class TelnetMock : ITelnet
    {
        private readonly ILogger _logger;
        private readonly IReadOnlyDictionary<string, string> _responses;
        private string _lastCommand;

        /// <summary>
        /// Create a mock session.
        /// </summary>
        /// <param name="logger">
        /// The logger that receives the commands and responses.
        /// </param>
        /// <param name="responses">
        /// The responses by command, e.g. <see cref="ResponseMocks.SailorResponseMock"/>.
        /// </param>
        public TelnetMock(ILogger logger, IReadOnlyDictionary<string, string> responses)
        {
            this._logger = logger;
            this._responses = responses;
        }

        /// <inheritdoc />
        public EventHandler<LogLineEventArgs> LogMessage { get; set; }

        /// <inheritdoc />
        public bool Connected { get; private set; }

        /// <inheritdoc />
        public void Connect(string hostname, int port)
        {
            this._logger.LogLine("Mock session connected to {0}:{1}.", hostname, port);
            this.Connected = true;
        }

        /// <inheritdoc />
        public void ConnectSerial(string portname, string portConfiguration)
        {
            this._logger.LogLine("Mock session connected to {0} ({1}).", portname, portConfiguration);
            this.Connected = true;
        }

        /// <inheritdoc />
        public void Disconnect()
        {
            this._logger.LogLine("Mock session disconnected.");
            this.Connected = false;
        }

        /// <inheritdoc />
        public string Read(string command = null, bool removeEcho = true, string termination = null, int maxInterrupts = 0)
        {
            string response;

            if (!this._responses.TryGetValue(this._lastCommand ?? string.Empty, out response))
            {
                response = "\r\nERROR\r\n";
            }

            this._logger.LogLine("<<< {0}", response);

            return StringHelper.NormalizeLineEndings(response);
        }

        /// <inheritdoc />
        public void WriteLine(string s)
        {
            this._logger.LogLine(">>> {0}", s);
            this._lastCommand = s;
        }

        /// <inheritdoc />
        public void Dispose()
        {
        }
    }
}
