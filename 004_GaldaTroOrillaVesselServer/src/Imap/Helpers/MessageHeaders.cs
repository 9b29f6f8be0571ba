using LumiSoft.Net.Mail;
using System;
using System.IO;

namespace GaldaTro.Orilla.Vessel.Server.Imap.Helpers
{
    /// <summary>
    /// Holds the header values stored on a message row; any of them may be null.
    /// </summary>
    public sealed class MessageHeaders
    {
        public string Subject { get; private set; }
        public string From { get; private set; }
        public string To { get; private set; }
        public string Cc { get; private set; }
        public string Bcc { get; private set; }
        public string MessageId { get; private set; }
        public DateTime? Date { get; private set; }

        /// <summary>
        /// reads only the header block at the top of the file - never the body or any attachments - before parsing it
        /// </summary>
        public static MessageHeaders Read(string filePath)
        {
            byte[] headerBytes;

            using (var stream = File.OpenRead(filePath))
                headerBytes = MailHelper.GetHeadersAndTopLines(stream, 0);

            return FromHeaderBytes(headerBytes);
        }

        /// <summary>
        /// a header block that won't parse still yields a set of empty headers rather than throwing - with a lenient parser a malformed message still has to land in the database
        /// </summary>
        public static MessageHeaders FromHeaderBytes(byte[] headerBytes)
        {
            // the header block isn't a whole message, so it is parsed as a message without a body
            var m = new MessageHeaders();

            Mail_Message message;
            try
            {
                message = Mail_Message.ParseFromByte(headerBytes);
            }
            catch
            {
                return m;
            }

            // Each header is read on its own, so one malformed field leaves only that value null.
            m.Subject = Try(() => message.Subject);
            m.From = Try(() => (message.From)?.ToString());
            m.To = Try(() => (message.To)?.ToString());
            m.Cc = Try(() => (message.Cc)?.ToString());
            m.Bcc = Try(() => (message.Bcc)?.ToString());
            m.MessageId = Try(() => message.MessageID);

            try
            {
                var d = message.Date;

                // A missing Date header comes back as MinValue and is left null, so the caller
                // falls back to the current time.
                if (d != DateTime.MinValue)
                    m.Date = d;
            }
            catch
            {
            }

            return m;
        }

        /// <summary>
        /// Turns any exception from a header getter into null.
        /// </summary>
        static string Try(Func<string> read)
        {
            try
            {
                return read();
            }
            catch
            {
                return null;
            }
        }
    }
}
