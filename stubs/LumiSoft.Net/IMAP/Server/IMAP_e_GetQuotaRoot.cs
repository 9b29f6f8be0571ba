// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the GETQUOTAROOT command (RFC 2087).

using System;
using System.Collections.Generic;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// GETQUOTAROOT: asks the handler for the quota roots of a mailbox and their quotas.
    /// </summary>
    public class IMAP_e_GetQuotaRoot : EventArgs
    {
        internal IMAP_e_GetQuotaRoot(string cmdTag, string folder)
        {
            this.Folder = folder;
            this.Response = new IMAP_r_ServerStatus(cmdTag, "OK", "GETQUOTAROOT command completed.");
        }

        /// <summary>
        /// Gets the mailbox name, decoded.
        /// </summary>
        public string Folder { get; }

        /// <summary>
        /// Gets the QUOTAROOT responses to send.
        /// </summary>
        public List<IMAP_r_u_QuotaRoot> QuotaRootResponses { get; } = new List<IMAP_r_u_QuotaRoot>();

        /// <summary>
        /// Gets the QUOTA responses to send.
        /// </summary>
        public List<IMAP_r_u_Quota> QuotaResponses { get; } = new List<IMAP_r_u_Quota>();

        /// <summary>
        /// Gets or sets the completion to send; OK unless the handler replaces it.
        /// </summary>
        public IMAP_r_ServerStatus Response { get; set; }
    }
}
