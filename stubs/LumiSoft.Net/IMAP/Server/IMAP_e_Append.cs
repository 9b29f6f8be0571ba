// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the APPEND command.

using System;
using System.IO;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// APPEND of a message. The handler sets <see cref="Stream"/> to accept the message, the server reads the
    /// message into it and then raises <see cref="Completed"/>; without a stream the server sends
    /// <see cref="Response"/> (a NO) and does not read the message.
    /// </summary>
    public class IMAP_e_Append : EventArgs
    {
        internal IMAP_e_Append(string cmdTag, string folder, string[] flags, DateTime internalDate)
        {
            this.Folder = folder;
            this.Flags = flags;
            this.InternalDate = internalDate;
            this.Response = new IMAP_r_ServerStatus(cmdTag, "OK", "APPEND command completed.");
        }

        /// <summary>
        /// Raised after the message was read into <see cref="Stream"/>.
        /// </summary>
        public event EventHandler Completed;

        /// <summary>
        /// Gets the target mailbox name, decoded.
        /// </summary>
        public string Folder { get; }

        /// <summary>
        /// Gets the flags to set, without their backslash; empty when none were given.
        /// </summary>
        public string[] Flags { get; }

        /// <summary>
        /// Gets the internal date to set; <see cref="DateTime.MinValue"/> when none was given.
        /// </summary>
        public DateTime InternalDate { get; }

        /// <summary>
        /// Gets or sets the stream that receives the message.
        /// </summary>
        public Stream Stream { get; set; }

        /// <summary>
        /// Gets or sets the completion to send; OK unless the handler replaces it.
        /// </summary>
        public IMAP_r_ServerStatus Response { get; set; }

        /// <summary>
        /// Raises <see cref="Completed"/>.
        /// </summary>
        internal void OnCompleted()
        {
            this.Completed?.Invoke(this, EventArgs.Empty);
        }
    }
}
