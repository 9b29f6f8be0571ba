// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the protocol logger a server writes to.

using System;

namespace LumiSoft.Net.Log
{
    /// <summary>
    /// Protocol logger: a server hands each line it logs to <see cref="WriteLog"/>.
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// Raised for each logged line.
        /// </summary>
        public event EventHandler<WriteLogEventArgs> WriteLog;

        /// <summary>
        /// Logs one line for a session.
        /// </summary>
        internal void AddText(string sessionId, string text)
        {
            this.WriteLog?.Invoke(this, new WriteLogEventArgs(new LogEntry(sessionId + " " + text)));
        }
    }
}
