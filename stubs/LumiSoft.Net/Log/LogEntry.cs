// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: one protocol log line.

namespace LumiSoft.Net.Log
{
    /// <summary>
    /// One protocol log line.
    /// </summary>
    public class LogEntry
    {
        internal LogEntry(string text)
        {
            this.Text = text;
        }

        /// <summary>
        /// Gets the text of the line.
        /// </summary>
        public string Text { get; }
    }
}
