// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the NAMESPACE response.

using System.Linq;

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// The untagged NAMESPACE response (RFC 2342): personal, other users' and shared namespaces.
    /// </summary>
    public class IMAP_r_u_Namespace : IMAP_r
    {
        private readonly IMAP_Namespace_Entry[][] namespaces;

        /// <summary>
        /// Initializes the response; an empty array is sent as NIL.
        /// </summary>
        public IMAP_r_u_Namespace(IMAP_Namespace_Entry[] personalNamespaces, IMAP_Namespace_Entry[] otherUsersNamespaces, IMAP_Namespace_Entry[] sharedNamespaces)
        {
            this.namespaces = new[] { personalNamespaces, otherUsersNamespaces, sharedNamespaces };
        }

        /// <inheritdoc />
        internal override string ToWire()
        {
            return "* NAMESPACE " + string.Join(" ", this.namespaces.Select(n => n == null || n.Length == 0 ? "NIL" : "(" + string.Join(string.Empty, n.Select(e => e.ToWire())) + ")"));
        }
    }
}
