// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the base of e-mail addresses.

using MimeKit;

namespace LumiSoft.Net.Mail
{
    /// <summary>
    /// An e-mail address (a mailbox or a group).
    /// </summary>
    public abstract class Mail_t_Address
    {
        /// <summary>
        /// Gets the MimeKit form of the address.
        /// </summary>
        internal abstract InternetAddress ToInternetAddress();
    }
}
