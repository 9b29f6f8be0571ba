// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: a parenthesized list of SEARCH keys.

using System.Collections.Generic;

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// A list of keys that must all match: the whole criteria of a command, or a parenthesized list.
    /// </summary>
    public class IMAP_Search_Key_Group : IMAP_Search_Key
    {
        /// <summary>
        /// Gets the keys.
        /// </summary>
        public List<IMAP_Search_Key> Keys { get; } = new List<IMAP_Search_Key>();
    }
}
