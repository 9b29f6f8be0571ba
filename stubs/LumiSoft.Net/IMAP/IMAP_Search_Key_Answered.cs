// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key ANSWERED.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// ANSWERED: Matches messages with the \Answered flag.
    /// </summary>
    public class IMAP_Search_Key_Answered : IMAP_Search_Key
    {
    }
}
