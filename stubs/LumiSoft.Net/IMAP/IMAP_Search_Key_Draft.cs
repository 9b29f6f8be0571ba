// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key DRAFT.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// DRAFT: Matches messages with the \Draft flag.
    /// </summary>
    public class IMAP_Search_Key_Draft : IMAP_Search_Key
    {
    }
}
