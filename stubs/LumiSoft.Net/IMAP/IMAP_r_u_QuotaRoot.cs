// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the QUOTAROOT response.

using System.Linq;

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// The untagged QUOTAROOT response (RFC 2087): the quota roots of a mailbox.
    /// </summary>
    public class IMAP_r_u_QuotaRoot : IMAP_r
    {
        private readonly string folder;
        private readonly string[] quotaRoots;

        /// <summary>
        /// Initializes the response.
        /// </summary>
        /// <param name="folder">Mailbox name (not encoded).</param>
        /// <param name="quotaRoots">Quota roots of the mailbox.</param>
        public IMAP_r_u_QuotaRoot(string folder, string[] quotaRoots)
        {
            this.folder = folder;
            this.quotaRoots = quotaRoots;
        }

        /// <inheritdoc />
        internal override string ToWire()
        {
            return "* QUOTAROOT " + IMAP_Utils.EncodeMailbox(this.folder) + string.Concat(this.quotaRoots.Select(r => " " + IMAP_Utils.Quote(r)));
        }
    }
}
