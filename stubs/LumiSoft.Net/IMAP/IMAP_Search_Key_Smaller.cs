// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key SMALLER.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// SMALLER: Matches messages smaller than the size in octets.
    /// </summary>
    public class IMAP_Search_Key_Smaller : IMAP_Search_Key
    {
        /// <summary>
        /// Initializes the key.
        /// </summary>
        /// <param name="value">Size in octets.</param>
        public IMAP_Search_Key_Smaller(long value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Gets the size in octets.
        /// </summary>
        public long Value { get; }
    }
}
