// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the COPY and UID COPY commands.

using System;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// COPY or UID COPY of messages of the selected mailbox to another mailbox.
    /// </summary>
    public class IMAP_e_Copy : EventArgs
    {
        internal IMAP_e_Copy(string cmdTag, string sourceFolder, string targetFolder, IMAP_MessageInfo[] messagesInfo)
        {
            this.SourceFolder = sourceFolder;
            this.TargetFolder = targetFolder;
            this.MessagesInfo = messagesInfo;
            this.Response = new IMAP_r_ServerStatus(cmdTag, "OK", "COPY completed.");
        }

        /// <summary>
        /// Gets the selected mailbox name, decoded.
        /// </summary>
        public string SourceFolder { get; }

        /// <summary>
        /// Gets the target mailbox name, decoded.
        /// </summary>
        public string TargetFolder { get; }

        /// <summary>
        /// Gets the messages to copy, in ascending UID order.
        /// </summary>
        public IMAP_MessageInfo[] MessagesInfo { get; }

        /// <summary>
        /// Gets or sets the completion to send; OK unless the handler replaces it.
        /// </summary>
        public IMAP_r_ServerStatus Response { get; set; }
    }
}
