// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the MYRIGHTS response.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// The untagged MYRIGHTS response (RFC 4314): the rights of the signed-in user on a mailbox.
    /// </summary>
    public class IMAP_r_u_MyRights : IMAP_r
    {
        private readonly string folder;
        private readonly string rights;

        /// <summary>
        /// Initializes the response.
        /// </summary>
        /// <param name="folder">Mailbox name (not encoded).</param>
        /// <param name="rights">Rights, e.g. "lrswipkxtea"; "" for none.</param>
        public IMAP_r_u_MyRights(string folder, string rights)
        {
            this.folder = folder;
            this.rights = rights;
        }

        /// <inheritdoc />
        internal override string ToWire()
        {
            return "* MYRIGHTS " + IMAP_Utils.EncodeMailbox(this.folder) + " " + IMAP_Utils.Quote(this.rights ?? string.Empty);
        }
    }
}
