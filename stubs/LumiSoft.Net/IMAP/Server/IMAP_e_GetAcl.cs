// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the GETACL command (RFC 4314).

using System;
using System.Collections.Generic;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// GETACL: asks the handler for the access control list of a mailbox.
    /// </summary>
    public class IMAP_e_GetAcl : EventArgs
    {
        internal IMAP_e_GetAcl(string cmdTag, string folder)
        {
            this.Folder = folder;
            this.Response = new IMAP_r_ServerStatus(cmdTag, "OK", "GETACL command completed.");
        }

        /// <summary>
        /// Gets the mailbox name, decoded.
        /// </summary>
        public string Folder { get; }

        /// <summary>
        /// Gets the ACL responses to send.
        /// </summary>
        public List<IMAP_r_u_Acl> AclResponses { get; } = new List<IMAP_r_u_Acl>();

        /// <summary>
        /// Gets or sets the completion to send; OK unless the handler replaces it.
        /// </summary>
        public IMAP_r_ServerStatus Response { get; set; }
    }
}
