// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the message list of a mailbox.

using System;
using System.Collections.Generic;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// Asks the handler for the messages of a mailbox (on SELECT, and after a change), or, with
    /// <see cref="CheckChangeOnly"/>, only whether the mailbox changed since the last full list (on NOOP, CHECK,
    /// APPEND and COPY to the selected mailbox).
    /// </summary>
    public class IMAP_e_MessagesInfo : EventArgs
    {
        internal IMAP_e_MessagesInfo(string folder, bool checkChangeOnly)
        {
            this.Folder = folder;
            this.CheckChangeOnly = checkChangeOnly;
        }

        /// <summary>
        /// Gets the mailbox name, decoded.
        /// </summary>
        public string Folder { get; }

        /// <summary>
        /// Gets whether only <see cref="Changed"/> is asked for.
        /// </summary>
        public bool CheckChangeOnly { get; }

        /// <summary>
        /// Gets or sets whether the mailbox changed since the last full list.
        /// </summary>
        public bool Changed { get; set; }

        /// <summary>
        /// Gets the messages, in any order.
        /// </summary>
        public List<IMAP_MessageInfo> MessagesInfo { get; } = new List<IMAP_MessageInfo>();
    }
}
