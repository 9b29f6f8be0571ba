// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the ACL response.

using System.Linq;

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// The untagged ACL response (RFC 4314): the identifiers and rights of a mailbox.
    /// </summary>
    public class IMAP_r_u_Acl : IMAP_r
    {
        private readonly string folder;
        private readonly IMAP_Acl_Entry[] entries;

        /// <summary>
        /// Initializes the response.
        /// </summary>
        /// <param name="folder">Mailbox name (not encoded).</param>
        /// <param name="entries">Identifiers and rights.</param>
        public IMAP_r_u_Acl(string folder, IMAP_Acl_Entry[] entries)
        {
            this.folder = folder;
            this.entries = entries;
        }

        /// <inheritdoc />
        internal override string ToWire()
        {
            return "* ACL " + IMAP_Utils.EncodeMailbox(this.folder) + string.Concat(this.entries.Select(e => " " + e.ToWire()));
        }
    }
}
