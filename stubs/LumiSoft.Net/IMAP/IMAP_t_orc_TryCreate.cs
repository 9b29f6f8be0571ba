// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the TRYCREATE response code.

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// TRYCREATE: the target mailbox does not exist, and creating it may help (RFC 3501 7.1).
    /// </summary>
    public class IMAP_t_orc_TryCreate : IMAP_t_orc
    {
        /// <inheritdoc />
        internal override string ToWire()
        {
            return "TRYCREATE";
        }
    }
}
