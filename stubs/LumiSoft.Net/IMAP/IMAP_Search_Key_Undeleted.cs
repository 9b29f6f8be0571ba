// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key UNDELETED.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// UNDELETED: Matches messages without the \Deleted flag.
    /// </summary>
    public class IMAP_Search_Key_Undeleted : IMAP_Search_Key
    {
    }
}
