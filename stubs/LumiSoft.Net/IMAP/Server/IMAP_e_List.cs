// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the LIST command.

using System;
using System.Collections.Generic;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// LIST: asks the handler for the mailboxes that match a pattern.
    /// </summary>
    public class IMAP_e_List : EventArgs
    {
        internal IMAP_e_List(string folderFilter)
        {
            this.FolderFilter = folderFilter;
        }

        /// <summary>
        /// Gets the pattern: the reference name joined with the mailbox pattern, decoded; "*" matches any
        /// characters, "%" any characters but the hierarchy delimiter.
        /// </summary>
        public string FolderFilter { get; }

        /// <summary>
        /// Gets the LIST responses to send.
        /// </summary>
        public List<IMAP_r_u_List> Folders { get; } = new List<IMAP_r_u_List>();
    }
}
