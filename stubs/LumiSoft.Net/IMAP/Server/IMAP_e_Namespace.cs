// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the NAMESPACE command.

using System;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// NAMESPACE: asks the handler for the namespaces.
    /// </summary>
    public class IMAP_e_Namespace : EventArgs
    {
        /// <summary>
        /// Gets or sets the NAMESPACE response; when left null the server sends the root namespace with "/".
        /// </summary>
        public IMAP_r_u_Namespace NamespaceResponse { get; set; }
    }
}
