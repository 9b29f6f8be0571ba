// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the base of response codes.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// An optional response code, sent in brackets after the status word ("OK [TRYCREATE] ...").
    /// </summary>
    public abstract class IMAP_t_orc
    {
        /// <summary>
        /// Gets the code as sent, without the brackets.
        /// </summary>
        internal abstract string ToWire();
    }
}
