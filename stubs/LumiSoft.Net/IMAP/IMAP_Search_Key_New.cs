// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key NEW.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// NEW: Matches messages that are recent and not seen.
    /// </summary>
    public class IMAP_Search_Key_New : IMAP_Search_Key
    {
    }
}
