// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH and UID SEARCH commands.

using System;
using System.Collections.Generic;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// SEARCH or UID SEARCH in the selected mailbox: the handler adds the UIDs of the matching messages; the
    /// server turns them into sequence numbers for SEARCH.
    /// </summary>
    public class IMAP_e_Search : EventArgs
    {
        internal IMAP_e_Search(string cmdTag, IMAP_Search_Key criteria)
        {
            this.Criteria = criteria;
            this.Response = new IMAP_r_ServerStatus(cmdTag, "OK", "SEARCH completed.");
        }

        /// <summary>
        /// Gets the criteria: an <see cref="IMAP_Search_Key_Group"/> of the keys the command lists.
        /// </summary>
        public IMAP_Search_Key Criteria { get; }

        /// <summary>
        /// Gets or sets the completion to send; OK unless the handler replaces it.
        /// </summary>
        public IMAP_r_ServerStatus Response { get; set; }

        /// <summary>
        /// Gets the UIDs added so far.
        /// </summary>
        internal List<long> Uids { get; } = new List<long>();

        /// <summary>
        /// Adds the UID of a matching message.
        /// </summary>
        public void AddMessage(long uid)
        {
            this.Uids.Add(uid);
        }
    }
}
