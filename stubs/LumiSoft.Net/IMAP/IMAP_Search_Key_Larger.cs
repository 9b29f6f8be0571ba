// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key LARGER.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// LARGER: Matches messages larger than the size in octets.
    /// </summary>
    public class IMAP_Search_Key_Larger : IMAP_Search_Key
    {
        /// <summary>
        /// Initializes the key.
        /// </summary>
        /// <param name="value">Size in octets.</param>
        public IMAP_Search_Key_Larger(long value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Gets the size in octets.
        /// </summary>
        public long Value { get; }
    }
}
