// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the span of a multi-message change.

using System;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// Raised with <see cref="Begin"/> true before the per-message Store or Expunge events of one command and
    /// with false after them, on the session's thread, so the handler can write all changes at once.
    /// </summary>
    public class IMAP_e_Batch : EventArgs
    {
        internal IMAP_e_Batch(bool begin)
        {
            this.Begin = begin;
        }

        /// <summary>
        /// Gets whether the batch begins (true) or ends (false).
        /// </summary>
        public bool Begin { get; }

        /// <summary>
        /// Gets or sets, at the end, that the changes could not be written; the command then fails.
        /// </summary>
        public bool Failed { get; set; }
    }
}
