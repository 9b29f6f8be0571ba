// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: one LIST response line.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// One untagged LIST response: attributes, hierarchy delimiter and mailbox name.
    /// </summary>
    public class IMAP_r_u_List : IMAP_r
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
        public IMAP_r_u_List(string folder, char delimiter, string[] attributes)
        {
            this.folder = folder;
            this.delimiter = delimiter;
            this.attributes = attributes;
        }

        /// <inheritdoc />
        internal override string ToWire()
        {
            return ToWire("LIST", this.folder, this.delimiter, this.attributes);
        }

        /// <summary>
        /// Gets a LIST or LSUB line as sent.
        /// </summary>
        internal static string ToWire(string command, string folder, char delimiter, string[] attributes)
        {
            return "* " + command + " " + IMAP_Utils.FlagsToWire(attributes, true) + " " + IMAP_Utils.Quote(delimiter.ToString()) + " " + IMAP_Utils.EncodeMailbox(folder);
        }
    }
}
