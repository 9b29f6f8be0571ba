// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: one LSUB response line.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// One untagged LSUB response: attributes, hierarchy delimiter and mailbox name.
    /// </summary>
    public class IMAP_r_u_LSub : IMAP_r
    {
        private readonly string folder;
        private readonly char delimiter;
        private readonly string[] attributes;

        /// <summary>
        /// Initializes the response.
        /// </summary>
        /// <param name="folder">Mailbox name (not encoded).</param>
        /// <param name="delimiter">Hierarchy delimiter.</param>
        /// <param name="attributes">Mailbox attributes, with or without their backslash.</param>
        public IMAP_r_u_LSub(string folder, char delimiter, string[] attributes)
        {
            this.folder = folder;
            this.delimiter = delimiter;
            this.attributes = attributes;
        }

        /// <inheritdoc />
        internal override string ToWire()
        {
            return IMAP_r_u_List.ToWire("LSUB", this.folder, this.delimiter, this.attributes);
        }
    }
}
