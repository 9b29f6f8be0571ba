// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the arguments of a protocol log event.

using System;

namespace LumiSoft.Net.Log
{
    /// <summary>
    /// Carries one protocol log line.
    /// </summary>
    public class WriteLogEventArgs : EventArgs
    {
        internal WriteLogEventArgs(LogEntry logEntry)
        {
            this.LogEntry = logEntry;
        }

        /// <summary>
        /// Gets the log line.
        /// </summary>
        public LogEntry LogEntry { get; }
    }
}
