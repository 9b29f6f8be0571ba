// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key UNANSWERED.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// UNANSWERED: Matches messages without the \Answered flag.
    /// </summary>
    public class IMAP_Search_Key_Unanswered : IMAP_Search_Key
    {
    }
}
