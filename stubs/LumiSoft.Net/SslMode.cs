// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: how a listen endpoint secures its connections.

namespace LumiSoft.Net
{
    /// <summary>
    /// How a listen endpoint secures its connections. The callers never configure TLS.
    /// </summary>
    public enum SslMode
    {
        /// <summary>
        /// Plain connections.
        /// </summary>
        None,
    }
}
