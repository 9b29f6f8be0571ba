// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: a mailbox address.

using MimeKit;

namespace LumiSoft.Net.Mail
{
    /// <summary>
    /// A mailbox address: display name and address.
    /// </summary>
    public class Mail_t_Mailbox : Mail_t_Address
    {
        private readonly string displayName;
        private readonly string address;

        /// <summary>
        /// Initializes a mailbox address.
        /// </summary>
        /// <param name="displayName">Display name; null for none.</param>
        /// <param name="address">Address (local-part@domain).</param>
        public Mail_t_Mailbox(string displayName, string address)
        {
            this.displayName = displayName;
            this.address = address;
        }

        /// <inheritdoc />
        internal override InternetAddress ToInternetAddress()
        {
            return new MailboxAddress(this.displayName, this.address);
        }
    }
}
