// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the transport protocol of a listen endpoint.

namespace LumiSoft.Net
{
    /// <summary>
    /// The transport protocol of a listen endpoint.
    /// </summary>
    public enum BindInfoProtocol
    {
        /// <summary>
        /// TCP.
        /// </summary>
        TCP,
    }
}
