// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the removal of one message by EXPUNGE or CLOSE.

using System;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// EXPUNGE, UID EXPUNGE or CLOSE: raised once per message with the \Deleted flag, between a Batch begin
    /// and end.
    /// </summary>
    public class IMAP_e_Expunge : EventArgs
    {
        internal IMAP_e_Expunge(string cmdTag, IMAP_MessageInfo messageInfo)
        {
            this.MessageInfo = messageInfo;
            this.Response = new IMAP_r_ServerStatus(cmdTag, "OK", "EXPUNGE completed.");
        }

        /// <summary>
        /// Gets the message to remove.
        /// </summary>
        public IMAP_MessageInfo MessageInfo { get; }

        /// <summary>
        /// Gets or sets the result; a response other than OK keeps the message.
        /// </summary>
        public IMAP_r_ServerStatus Response { get; set; }
    }
}
