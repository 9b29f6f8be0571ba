// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the SEARCH key OLD.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// OLD: Matches messages that are not recent.
    /// </summary>
    public class IMAP_Search_Key_Old : IMAP_Search_Key
    {
    }
}
