// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SELECT and EXAMINE commands.

using System;
using System.Collections.Generic;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// SELECT or EXAMINE of a mailbox; also raised by STATUS to learn a mailbox's UIDVALIDITY.
    /// </summary>
    public class IMAP_e_Select : EventArgs
    {
        internal IMAP_e_Select(string cmdTag, string folder)
        {
            this.CmdTag = cmdTag;
            this.Folder = folder;
        }

        /// <summary>
        /// Gets the command tag.
        /// </summary>
        public string CmdTag { get; }

        /// <summary>
        /// Gets the mailbox name, decoded.
        /// </summary>
        public string Folder { get; }

        /// <summary>
        /// Gets or sets the mailbox's UIDVALIDITY.
        /// </summary>
        public long FolderUID { get; set; }

        /// <summary>
        /// Gets flags the mailbox uses besides the system flags (without backslash), sent in FLAGS.
        /// </summary>
        public List<string> Flags { get; } = new List<string>();

        /// <summary>
        /// Gets or sets the completion to send when the mailbox cannot be selected; null on success.
        /// </summary>
        public IMAP_r_ServerStatus ErrorResponse { get; set; }
    }
}
