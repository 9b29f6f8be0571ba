// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the base of server responses.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// A server response line.
    /// </summary>
    public abstract class IMAP_r
    {
        /// <summary>
        /// Gets the response line as sent, without the line end.
        /// </summary>
        internal abstract string ToWire();
    }
}
