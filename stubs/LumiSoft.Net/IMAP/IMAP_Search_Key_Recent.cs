// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key RECENT.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// RECENT: Matches messages with the \Recent flag.
    /// </summary>
    public class IMAP_Search_Key_Recent : IMAP_Search_Key
    {
    }
}
