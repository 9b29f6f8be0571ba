// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key sequence-set.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// sequence-set: Matches messages whose sequence numbers are in the set.
    /// </summary>
    public class IMAP_Search_Key_SeqSet : IMAP_Search_Key
    {
        /// <summary>
        /// Initializes the key.
        /// </summary>
        /// <param name="value">Sequence set.</param>
        public IMAP_Search_Key_SeqSet(IMAP_t_SeqSet value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Gets the sequence set.
        /// </summary>
        public IMAP_t_SeqSet Value { get; }
    }
}
