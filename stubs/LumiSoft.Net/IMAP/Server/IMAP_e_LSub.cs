// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the LSUB command.

using System;
using System.Collections.Generic;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// LSUB: asks the handler for the subscribed mailboxes that match a pattern.
    /// </summary>
    public class IMAP_e_LSub : EventArgs
    {
        internal IMAP_e_LSub(string folderFilter)
        {
            this.FolderFilter = folderFilter;
        }

        /// <summary>
        /// Gets the pattern: the reference name joined with the mailbox pattern, decoded; "*" matches any
        /// characters, "%" any characters but the hierarchy delimiter.
        /// </summary>
        public string FolderFilter { get; }

        /// <summary>
        /// Gets the LSUB responses to send.
        /// </summary>
        public List<IMAP_r_u_LSub> Folders { get; } = new List<IMAP_r_u_LSub>();
    }
}
