// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the base of SEARCH criteria.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// One SEARCH criterion (RFC 3501 6.4.4). The server parses a SEARCH command into a tree of keys; its root
    /// is an <see cref="IMAP_Search_Key_Group"/> of the keys the command lists, all of which must match.
    /// </summary>
    public abstract class IMAP_Search_Key
    {
    }
}
