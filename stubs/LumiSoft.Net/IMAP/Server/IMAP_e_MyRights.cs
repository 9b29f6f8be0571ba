// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the MYRIGHTS command (RFC 4314).

using System;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// MYRIGHTS: asks the handler for the rights of the signed-in user on a mailbox.
    /// </summary>
    public class IMAP_e_MyRights : EventArgs
    {
        internal IMAP_e_MyRights(string cmdTag, string folder)
        {
            this.Folder = folder;
            this.Response = new IMAP_r_ServerStatus(cmdTag, "OK", "MYRIGHTS command completed.");
        }

        /// <summary>
        /// Gets the mailbox name, decoded.
        /// </summary>
        public string Folder { get; }

        /// <summary>
        /// Gets or sets the MYRIGHTS response to send; none when left null.
        /// </summary>
        public IMAP_r_u_MyRights MyRightsResponse { get; set; }

        /// <summary>
        /// Gets or sets the completion to send; OK unless the handler replaces it.
        /// </summary>
        public IMAP_r_ServerStatus Response { get; set; }
    }
}
