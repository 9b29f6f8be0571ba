// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: an RFC 5322 message, over MimeKit.

using System;
using System.IO;
using System.Text;
using LumiSoft.Net.MIME;
using MimeKit;

namespace LumiSoft.Net.Mail
{
    /// <summary>
    /// An RFC 5322 message, parsed from or written to RFC 5322 text through MimeKit.
    /// </summary>
    public class Mail_Message : IDisposable
    {
        private readonly MimeMessage message;
        private MIME_b body;

        /// <summary>
        /// Initializes an empty message.
        /// </summary>
        public Mail_Message()
            : this(new MimeMessage())
        {
        }

        private Mail_Message(MimeMessage message)
        {
            this.message = message;
        }

        /// <summary>
        /// Gets the MimeKit message, with a body set through <see cref="Body"/> built as it is now.
        /// </summary>
        internal MimeMessage Message
        {
            get
            {
                if (this.body != null)
                {
                    this.message.Body = this.body.ToMimeEntity();
                }

                return this.message;
            }
        }

        /// <summary>
        /// Sets the MIME-Version header, e.g. "1.0".
        /// </summary>
        public string MimeVersion
        {
            set { this.message.MimeVersion = new Version(value); }
        }

        /// <summary>
        /// Gets or sets the Message-ID header as written, with its angle brackets; null when absent.
        /// </summary>
        public string MessageID
        {
            get { return this.message.Headers[HeaderId.MessageId]?.Trim(); }
            set { this.message.Headers[HeaderId.MessageId] = value; }
        }

        /// <summary>
        /// Gets or sets the Date header in local time; <see cref="DateTime.MinValue"/> when absent or not a date.
        /// </summary>
        public DateTime Date
        {
            get { return this.message.Date == DateTimeOffset.MinValue ? DateTime.MinValue : this.message.Date.LocalDateTime; }
            set { this.message.Date = new DateTimeOffset(value); }
        }

        /// <summary>
        /// Gets or sets the decoded Subject; null when absent.
        /// </summary>
        public string Subject
        {
            get { return this.message.Subject; }
            set { this.message.Subject = value; }
        }

        /// <summary>
        /// Gets or sets the From header; null when absent.
        /// </summary>
        public Mail_t_MailboxList From
        {
            get { return this.message.From.Count == 0 ? null : new Mail_t_MailboxList(this.message.From); }
            set { SetList(this.message.From, value.List); }
        }

        /// <summary>
        /// Gets or sets the To header; null when absent.
        /// </summary>
        public Mail_t_AddressList To
        {
            get { return this.message.To.Count == 0 ? null : new Mail_t_AddressList(this.message.To); }
            set { SetList(this.message.To, value.List); }
        }

        /// <summary>
        /// Gets the Cc header; null when absent.
        /// </summary>
        public Mail_t_AddressList Cc => this.message.Cc.Count == 0 ? null : new Mail_t_AddressList(this.message.Cc);

        /// <summary>
        /// Gets the Bcc header; null when absent.
        /// </summary>
        public Mail_t_AddressList Bcc => this.message.Bcc.Count == 0 ? null : new Mail_t_AddressList(this.message.Bcc);

        /// <summary>
        /// Gets or sets a body built in code. A parsed message keeps its own body and returns null here.
        /// </summary>
        public MIME_b Body
        {
            get { return this.body; }
            set { this.body = value; }
        }

        /// <summary>
        /// Parses a message from the stream's current position to its end.
        /// </summary>
        /// <exception cref="FormatException">The data is not a message.</exception>
        public static Mail_Message ParseFromStream(Stream stream)
        {
            return new Mail_Message(MimeMessage.Load(stream));
        }

        /// <summary>
        /// Parses a message file.
        /// </summary>
        /// <exception cref="FormatException">The file is not a message.</exception>
        public static Mail_Message ParseFromFile(string file)
        {
            return new Mail_Message(MimeMessage.Load(file));
        }

        /// <summary>
        /// Parses a message from bytes; a header block alone (ending with a blank line, no body) is accepted.
        /// </summary>
        /// <exception cref="FormatException">The data is not a message.</exception>
        public static Mail_Message ParseFromByte(byte[] data)
        {
            using (var stream = new MemoryStream(data, false))
            {
                return new Mail_Message(MimeMessage.Load(stream));
            }
        }

        /// <summary>
        /// Writes the message to a file as RFC 5322 text with CRLF line ends, replacing the file.
        /// </summary>
        /// <param name="file">File path.</param>
        /// <param name="headerWordEncoder">How changed header words are encoded (RFC 2047 B words).</param>
        /// <param name="headerParamCharset">Character set of encoded header parameters.</param>
        public void ToFile(string file, MIME_Encoding_EncodedWord headerWordEncoder, Encoding headerParamCharset)
        {
            using (FileStream stream = File.Create(file))
            {
                this.Message.WriteTo(NewFormatOptions(), stream);
            }
        }

        /// <summary>
        /// Releases the parsed content.
        /// </summary>
        public void Dispose()
        {
            this.message.Dispose();
        }

        /// <summary>
        /// Options that write RFC 5322 text with CRLF line ends whatever the platform.
        /// </summary>
        internal static FormatOptions NewFormatOptions()
        {
            FormatOptions options = FormatOptions.Default.Clone();
            options.NewLineFormat = NewLineFormat.Dos;
            return options;
        }

        private static void SetList(InternetAddressList target, InternetAddressList source)
        {
            target.Clear();
            target.AddRange(source);
        }
    }
}
