// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the STATUS command.

using System;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// STATUS: asks the handler for the requested counters of a mailbox. UIDVALIDITY is not a counter: the
    /// handler sets <see cref="HasFolderUidRequest"/> and the server raises Select to learn it.
    /// </summary>
    public class IMAP_e_MessagesStatus : EventArgs
    {
        internal IMAP_e_MessagesStatus(string folder, string[] statusItems)
        {
            this.Folder = folder;
            this.StatusItems = statusItems;
        }

        /// <summary>
        /// Gets the mailbox name, decoded.
        /// </summary>
        public string Folder { get; }

        /// <summary>
        /// Gets the requested items (MESSAGES, RECENT, UIDNEXT, UIDVALIDITY, UNSEEN).
        /// </summary>
        public string[] StatusItems { get; }

        /// <summary>
        /// Gets or sets the number of messages (MESSAGES).
        /// </summary>
        public int Exists { get; set; }

        /// <summary>
        /// Gets or sets the number of recent messages (RECENT).
        /// </summary>
        public int Recent { get; set; }

        /// <summary>
        /// Gets or sets the next UID (UIDNEXT).
        /// </summary>
        public long UidNext { get; set; }

        /// <summary>
        /// Gets or sets the number of unseen messages (UNSEEN).
        /// </summary>
        public int Unseen { get; set; }

        /// <summary>
        /// Gets or sets whether UIDVALIDITY was requested.
        /// </summary>
        public bool HasFolderUidRequest { get; set; }

        /// <summary>
        /// Gets or sets whether an item is unknown; the server then answers BAD.
        /// </summary>
        public bool HasBadInput { get; set; }
    }
}
