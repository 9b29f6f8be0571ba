// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key FLAGGED.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// FLAGGED: Matches messages with the \Flagged flag.
    /// </summary>
    public class IMAP_Search_Key_Flagged : IMAP_Search_Key
    {
    }
}
