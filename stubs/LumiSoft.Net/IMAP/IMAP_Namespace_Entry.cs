// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: one namespace of a NAMESPACE response.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// One namespace of a NAMESPACE response (RFC 2342): its prefix and hierarchy delimiter.
    /// </summary>
    public class IMAP_Namespace_Entry
    {
        private readonly string name;
        private readonly char delimiter;

        /// <summary>
        /// Initializes the entry.
        /// </summary>
        /// <param name="name">Namespace prefix ("" for the root).</param>
        /// <param name="delimiter">Hierarchy delimiter.</param>
        public IMAP_Namespace_Entry(string name, char delimiter)
        {
            this.name = name;
            this.delimiter = delimiter;
        }

        /// <summary>
        /// Gets the entry as sent: ("prefix" "delimiter").
        /// </summary>
        internal string ToWire()
        {
            return "(" + IMAP_Utils.EncodeMailbox(this.name) + " " + IMAP_Utils.Quote(this.delimiter.ToString()) + ")";
        }
    }
}
