// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key DELETED.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// DELETED: Matches messages with the \Deleted flag.
    /// </summary>
    public class IMAP_Search_Key_Deleted : IMAP_Search_Key
    {
    }
}
