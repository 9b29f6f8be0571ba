// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key UNDRAFT.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// UNDRAFT: Matches messages without the \Draft flag.
    /// </summary>
    public class IMAP_Search_Key_Undraft : IMAP_Search_Key
    {
    }
}
