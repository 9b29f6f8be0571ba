// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the QUOTA response.

using System.Linq;

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// The untagged QUOTA response (RFC 2087): the resources of one quota root.
    /// </summary>
    public class IMAP_r_u_Quota : IMAP_r
    {
        private readonly string quotaRootName;
        private readonly IMAP_Quota_Entry[] entries;

        /// <summary>
        /// Initializes the response.
        /// </summary>
        /// <param name="quotaRootName">Quota root.</param>
        /// <param name="entries">Resources.</param>
        public IMAP_r_u_Quota(string quotaRootName, IMAP_Quota_Entry[] entries)
        {
            this.quotaRootName = quotaRootName;
            this.entries = entries;
        }

        /// <inheritdoc />
        internal override string ToWire()
        {
            return "* QUOTA " + IMAP_Utils.Quote(this.quotaRootName) + " (" + string.Join(" ", this.entries.Select(e => e.ToWire())) + ")";
        }
    }
}
