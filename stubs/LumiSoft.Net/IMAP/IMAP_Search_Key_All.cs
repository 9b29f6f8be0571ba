// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key ALL.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// ALL: Matches every message.
    /// </summary>
    public class IMAP_Search_Key_All : IMAP_Search_Key
    {
    }
}
