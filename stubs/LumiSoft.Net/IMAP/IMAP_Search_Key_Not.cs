// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key NOT.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// NOT: matches messages that do not match the key.
    /// </summary>
    public class IMAP_Search_Key_Not : IMAP_Search_Key
    {
        /// <summary>
        /// Initializes the key.
        /// </summary>
        /// <param name="searchKey">Key to negate.</param>
        public IMAP_Search_Key_Not(IMAP_Search_Key searchKey)
        {
            this.SearchKey = searchKey;
        }

        /// <summary>
        /// Gets the key to negate.
        /// </summary>
        public IMAP_Search_Key SearchKey { get; }
    }
}
