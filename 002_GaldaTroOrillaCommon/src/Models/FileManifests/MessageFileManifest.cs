/*
 * Describes one mail message as a JSON manifest: identifiers, sender, recipients, subject,
 * mailbox, direction, failure count, retry time and creation time. The constructor sets
 * ManifestType to "Message", which FileManifestBase.FromFile needs before it will load the file,
 * and stamps the current UTC time. Clone makes a copy with its own recipient array, and
 * ToAdditionalDetailsString renders a text summary.
 */
using GaldaTro.Orilla.Common.Models.Configuration;
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;

namespace GaldaTro.Orilla.Common.Models.FileManifests
{
    public class MessageFileManifest : FileManifestBase, IRetryableFileManifest
    {
        public string MessageId { get; set; }

        public string[] Recipients { get; set; }

        public string SenderName { get; set; }

        public string Subject { get; set; }

        public string SenderAddress { get; set; }

        public string MailboxAddress { get; set; }

        public bool Inbound { get; set; }

        public bool IsUndeliverableMsg { get; set; }

        public int FailureCount { get; set; }

        public long Created { get; set; }

        public long NextRetry { get; set; }

        public string CreatedUTC { get; set; }

        public bool IsBackup { get; set; }

        public MessageFileManifest()
        {
            ManifestType = "Message";
            var now = DateTime.UtcNow;
            // Created holds DateTime ticks in 100-nanosecond units, which
            // ToAdditionalDetailsString turns back into a DateTime.
            Created = now.Ticks;
            // Z is not a custom format specifier, so it is copied literally after the UTC time.
            CreatedUTC = now.ToString("ddd, dd MMM yyyy HH:mm:ss Z", CultureInfo.InvariantCulture);
            IsBackup = false;
        }

        public MessageFileManifest Clone()
        {
            // Recipients goes into a new array, so editing one manifest's array leaves the other
            // alone; a null Recipients makes Select throw. Values set here overwrite the creation
            // time the constructor stamps on the clone.
            return new MessageFileManifest
            {
                MessageId = this.MessageId,
                Recipients = Recipients.Select(q => q).ToArray(),
                SenderName = this.SenderName,
                Subject = this.Subject,
                SenderAddress = this.SenderAddress,
                MailboxAddress = this.MailboxAddress,
                Inbound = this.Inbound,
                IsUndeliverableMsg = this.IsUndeliverableMsg,
                FailureCount = this.FailureCount,
                Created = this.Created,
                NextRetry = this.NextRetry,
                CreatedUTC = this.CreatedUTC,
                IsBackup = this.IsBackup
            };
        }

        public string ToAdditionalDetailsString()
        {
            return string.Format("Message ID: {0}\r\nSender: {1} <{2}>\r\nRecipient(s): {3}\r\nSubject: {4}\r\nMailbox: {5}\r\nCreated: {6}",
                this.MessageId ?? "<none>",
                this.SenderName,
                this.SenderAddress,
                string.Join(",", this.Recipients),
                this.Subject,
                this.MailboxAddress,
                new DateTime(this.Created).ToLocalTime()
                );
        }
    }
}
