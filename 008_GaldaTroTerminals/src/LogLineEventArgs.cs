using System;

namespace GaldaTro.Terminals
{
    /// <summary>
    /// A log line raised by a terminal session.
    /// </summary>
    public class LogLineEventArgs : EventArgs
    {
        /// <summary>
        /// The message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Whether or not the message is a debug message.
        /// </summary>
        public bool Debug { get; set; }
    }
}
