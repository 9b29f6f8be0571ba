// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the commands on one mailbox (CREATE, DELETE, SUBSCRIBE, UNSUBSCRIBE).

using System;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// CREATE, DELETE, SUBSCRIBE or UNSUBSCRIBE of one mailbox.
    /// </summary>
    public class IMAP_e_Folder : EventArgs
    {
        internal IMAP_e_Folder(string cmdTag, string folder, string command)
        {
            this.CmdTag = cmdTag;
            this.Folder = folder;
            this.Response = new IMAP_r_ServerStatus(cmdTag, "OK", command + " command completed.");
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
        /// Gets or sets the completion to send; OK unless the handler replaces it.
        /// </summary>
        public IMAP_r_ServerStatus Response { get; set; }
    }
}
