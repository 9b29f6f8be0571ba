// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the GETQUOTA command (RFC 2087).

using System;
using System.Collections.Generic;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// GETQUOTA: asks the handler for the quotas of a quota root.
    /// </summary>
    public class IMAP_e_GetQuota : EventArgs
    {
        internal IMAP_e_GetQuota(string cmdTag, string quotaRoot)
        {
            this.QuotaRoot = quotaRoot;
            this.Response = new IMAP_r_ServerStatus(cmdTag, "OK", "GETQUOTA command completed.");
        }

        /// <summary>
        /// Gets the quota root.
        /// </summary>
        public string QuotaRoot { get; }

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
