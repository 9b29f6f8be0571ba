// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key UNSEEN.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// UNSEEN: Matches messages without the \Seen flag.
    /// </summary>
    public class IMAP_Search_Key_Unseen : IMAP_Search_Key
    {
    }
}
