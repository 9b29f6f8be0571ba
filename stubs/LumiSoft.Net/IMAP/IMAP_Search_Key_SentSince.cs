// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key SENTSINCE.

using System;

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// SENTSINCE: Matches messages whose Date header is on or after the date.
    /// </summary>
    public class IMAP_Search_Key_SentSince : IMAP_Search_Key
    {
        /// <summary>
        /// Initializes the key.
        /// </summary>
        /// <param name="value">Date (the time of day is not used).</param>
        public IMAP_Search_Key_SentSince(DateTime value)
        {
            this.Date = value;
        }

        /// <summary>
        /// Gets the date (the time of day is not used).
        /// </summary>
        public DateTime Date { get; }
    }
}
