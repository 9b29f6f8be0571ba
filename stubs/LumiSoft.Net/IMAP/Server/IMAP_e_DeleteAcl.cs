// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the DELETEACL command (RFC 4314).

using System;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// DELETEACL: removes an access control list entry; the handler answers through <see cref="Response"/>.
    /// </summary>
    public class IMAP_e_DeleteAcl : EventArgs
    {
        internal IMAP_e_DeleteAcl(string cmdTag)
        {
            this.Response = new IMAP_r_ServerStatus(cmdTag, "OK", "DELETEACL command completed.");
        }

        /// <summary>
        /// Gets or sets the completion to send; OK unless the handler replaces it.
        /// </summary>
        public IMAP_r_ServerStatus Response { get; set; }
    }
}
