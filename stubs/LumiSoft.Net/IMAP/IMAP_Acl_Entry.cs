// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: one identifier and its rights in an ACL response.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// One identifier and its rights (RFC 4314).
    /// </summary>
    public class IMAP_Acl_Entry
    {
        private readonly string identifier;
        private readonly string rights;

        /// <summary>
        /// Initializes the entry.
        /// </summary>
        /// <param name="identifier">User identifier.</param>
        /// <param name="rights">Rights, e.g. "lrswipkxtea".</param>
        public IMAP_Acl_Entry(string identifier, string rights)
        {
            this.identifier = identifier;
            this.rights = rights;
        }

        /// <summary>
        /// Gets the entry as sent: "identifier" "rights".
        /// </summary>
        internal string ToWire()
        {
            return IMAP_Utils.Quote(this.identifier) + " " + IMAP_Utils.Quote(this.rights);
        }
    }
}
