// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key SEEN.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// SEEN: Matches messages with the \Seen flag.
    /// </summary>
    public class IMAP_Search_Key_Seen : IMAP_Search_Key
    {
    }
}
