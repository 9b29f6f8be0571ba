// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: a mailbox list (From).

using System.Collections;
using System.Collections.Generic;
using MimeKit;

namespace LumiSoft.Net.Mail
{
    /// <summary>
    /// A mailbox list header value (From), over a MimeKit address list.
    /// </summary>
    public class Mail_t_MailboxList : IEnumerable
    {
        /// <summary>
        /// Initializes an empty list.
        /// </summary>
        public Mail_t_MailboxList()
            : this(new InternetAddressList())
        {
        }

        internal Mail_t_MailboxList(InternetAddressList list)
        {
            this.List = list;
        }

        /// <summary>
        /// Gets the MimeKit list.
        /// </summary>
        internal InternetAddressList List { get; }

        /// <summary>
        /// Adds a mailbox.
        /// </summary>
        public void Add(Mail_t_Mailbox address)
        {
            this.List.Add(address.ToInternetAddress());
        }

        /// <inheritdoc />
        public IEnumerator GetEnumerator()
        {
            return ((IEnumerable<InternetAddress>)this.List).GetEnumerator();
        }

        /// <summary>
        /// Returns the addresses as header text with decoded display names, e.g. "\"Ann\" &lt;ann@example.org&gt;, bob@example.org".
        /// </summary>
        public override string ToString()
        {
            return this.List.ToString();
        }
    }
}
