// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key OR.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// OR: matches messages that match either key.
    /// </summary>
    public class IMAP_Search_Key_Or : IMAP_Search_Key
    {
        /// <summary>
        /// Initializes the key.
        /// </summary>
        /// <param name="searchKey1">First key.</param>
        /// <param name="searchKey2">Second key.</param>
        public IMAP_Search_Key_Or(IMAP_Search_Key searchKey1, IMAP_Search_Key searchKey2)
        {
            this.SearchKey1 = searchKey1;
            this.SearchKey2 = searchKey2;
        }

        /// <summary>
        /// Gets the first key.
        /// </summary>
        public IMAP_Search_Key SearchKey1 { get; }

        /// <summary>
        /// Gets the second key.
        /// </summary>
        public IMAP_Search_Key SearchKey2 { get; }
    }
}
