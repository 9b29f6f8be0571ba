// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key UID.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// UID: Matches messages whose UIDs are in the set.
    /// </summary>
    public class IMAP_Search_Key_Uid : IMAP_Search_Key
    {
        /// <summary>
        /// Initializes the key.
        /// </summary>
        /// <param name="value">UID set.</param>
        public IMAP_Search_Key_Uid(IMAP_t_SeqSet value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Gets the uID set.
        /// </summary>
        public IMAP_t_SeqSet Value { get; }
    }
}
