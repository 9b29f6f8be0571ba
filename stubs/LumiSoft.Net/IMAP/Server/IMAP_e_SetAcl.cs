// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SETACL command (RFC 4314).

using System;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// SETACL: changes an access control list entry; the handler answers through <see cref="Response"/>.
    /// </summary>
    public class IMAP_e_SetAcl : EventArgs
    {
        internal IMAP_e_SetAcl(string cmdTag)
        {
            this.Response = new IMAP_r_ServerStatus(cmdTag, "OK", "SETACL command completed.");
        }

        /// <summary>
        /// Gets or sets the completion to send; OK unless the handler replaces it.
        /// </summary>
        public IMAP_r_ServerStatus Response { get; set; }
    }
}
