// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the RENAME command.

using System;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// RENAME of a mailbox.
    /// </summary>
    public class IMAP_e_Rename : EventArgs
    {
        internal IMAP_e_Rename(string cmdTag, string currentFolder, string newFolder)
        {
            this.CmdTag = cmdTag;
            this.CurrentFolder = currentFolder;
            this.NewFolder = newFolder;
            this.Response = new IMAP_r_ServerStatus(cmdTag, "OK", "RENAME command completed.");
        }

        /// <summary>
        /// Gets the command tag.
        /// </summary>
        public string CmdTag { get; }

        /// <summary>
        /// Gets the current mailbox name, decoded.
        /// </summary>
        public string CurrentFolder { get; }

        /// <summary>
        /// Gets the new mailbox name, decoded.
        /// </summary>
        public string NewFolder { get; }

        /// <summary>
        /// Gets or sets the completion to send; OK unless the handler replaces it.
        /// </summary>
        public IMAP_r_ServerStatus Response { get; set; }
    }
}
