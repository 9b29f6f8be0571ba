// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the FETCH and UID FETCH commands.

using System;
using LumiSoft.Net.Mail;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// FETCH or UID FETCH of items that need the message itself. The handler calls <see cref="AddData"/> once
    /// per message; the server sends that message's FETCH response at once, so the handler may dispose the
    /// message right after the call.
    /// </summary>
    public class IMAP_e_Fetch : EventArgs
    {
        private readonly Action<IMAP_MessageInfo, Mail_Message> addData;

        internal IMAP_e_Fetch(string cmdTag, IMAP_MessageInfo[] messagesInfo, IMAP_Fetch_DataType fetchDataType, Action<IMAP_MessageInfo, Mail_Message> addData)
        {
            this.MessagesInfo = messagesInfo;
            this.FetchDataType = fetchDataType;
            this.addData = addData;
            this.Response = new IMAP_r_ServerStatus(cmdTag, "OK", "FETCH completed.");
        }

        /// <summary>
        /// Gets the messages asked for, in ascending UID order.
        /// </summary>
        public IMAP_MessageInfo[] MessagesInfo { get; }

        /// <summary>
        /// Gets how much of each message the server needs.
        /// </summary>
        public IMAP_Fetch_DataType FetchDataType { get; }

        /// <summary>
        /// Gets or sets the completion to send; OK unless the handler replaces it.
        /// </summary>
        public IMAP_r_ServerStatus Response { get; set; }

        /// <summary>
        /// Hands over one message; its FETCH response is sent before the call returns.
        /// </summary>
        /// <param name="messageInfo">One of <see cref="MessagesInfo"/>.</param>
        /// <param name="message">The message, parsed at least as far as <see cref="FetchDataType"/> says.</param>
        public void AddData(IMAP_MessageInfo messageInfo, Mail_Message message)
        {
            this.addData(messageInfo, message);
        }
    }
}
