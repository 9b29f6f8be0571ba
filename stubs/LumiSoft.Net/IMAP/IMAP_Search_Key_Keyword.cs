// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key KEYWORD.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// KEYWORD: Matches messages with the keyword flag.
    /// </summary>
    public class IMAP_Search_Key_Keyword : IMAP_Search_Key
    {
        /// <summary>
        /// Initializes the key.
        /// </summary>
        /// <param name="value">Keyword.</param>
        public IMAP_Search_Key_Keyword(string value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Gets the keyword.
        /// </summary>
        public string Value { get; }
    }
}
