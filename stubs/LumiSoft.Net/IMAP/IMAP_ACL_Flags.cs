// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: access rights (RFC 4314).

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// Access rights of an ACL entry (RFC 4314).
    /// </summary>
    public enum IMAP_ACL_Flags
    {
        /// <summary>
        /// Every right: lookup, read, seen, write, insert, post, create, delete mailbox, delete messages,
        /// expunge and administer.
        /// </summary>
        All,
    }
}
