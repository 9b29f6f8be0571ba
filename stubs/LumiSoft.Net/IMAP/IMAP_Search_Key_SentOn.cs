// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key SENTON.

using System;

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// SENTON: Matches messages whose Date header is on the date.
    /// </summary>
    public class IMAP_Search_Key_SentOn : IMAP_Search_Key
    {
        /// <summary>
        /// Initializes the key.
        /// </summary>
        /// <param name="value">Date (the time of day is not used).</param>
        public IMAP_Search_Key_SentOn(DateTime value)
        {
            this.Date = value;
        }

        /// <summary>
        /// Gets the date (the time of day is not used).
        /// </summary>
        public DateTime Date { get; }
    }
}
