// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key UNFLAGGED.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// UNFLAGGED: Matches messages without the \Flagged flag.
    /// </summary>
    public class IMAP_Search_Key_Unflagged : IMAP_Search_Key
    {
    }
}
