// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the change of one message's flags by STORE or an implicit \Seen.

using System;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// STORE or UID STORE (or the \Seen that a FETCH of a body section sets): raised once per message, between
    /// a Batch begin and end. The handler stores the change; the server then updates its own view.
    /// </summary>
    public class IMAP_e_Store : EventArgs
    {
        internal IMAP_e_Store(string cmdTag, string folder, IMAP_MessageInfo messageInfo, IMAP_Flags_SetType flagsSetType, string[] flags)
        {
            this.Folder = folder;
            this.MessageInfo = messageInfo;
            this.FlagsSetType = flagsSetType;
            this.Flags = flags;
            this.Response = new IMAP_r_ServerStatus(cmdTag, "OK", "STORE completed.");
        }

        /// <summary>
        /// Gets the selected mailbox name, decoded.
        /// </summary>
        public string Folder { get; }

        /// <summary>
        /// Gets the message with its flags before the change.
        /// </summary>
        public IMAP_MessageInfo MessageInfo { get; }

        /// <summary>
        /// Gets how the flags change.
        /// </summary>
        public IMAP_Flags_SetType FlagsSetType { get; }

        /// <summary>
        /// Gets the flags to add, remove or set, without their backslash.
        /// </summary>
        public string[] Flags { get; }

        /// <summary>
        /// Gets or sets the result; a response other than OK leaves the message unchanged.
        /// </summary>
        public IMAP_r_ServerStatus Response { get; set; }
    }
}
