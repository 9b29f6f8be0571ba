namespace GaldaTro.Orilla.Vessel.Server.Imap.Helpers
{
    using System;
    using System.IO;
    using System.Text;
    using LumiSoft.Net.Mail;
    using LumiSoft.Net.MIME;
    using GaldaTro.Orilla.Vessel.Server.Imap.Models;

    /// <summary>
    /// Contains methods for processing / updating mail messages.
    /// </summary>
    public static class MailHelper
    {
        /// <summary>
        /// General constant for line-feed (LF), mostly used for splitting/joining lines in mail message headers
        /// </summary>
        private const byte LineFeed = 10;

        /// <summary>
        /// General constant for carriage return (CR), mostly used for splitting/joining lines in mail message headers
        /// </summary>
        private const byte CarriageReturn = 13;

        /// <summary>
        /// Maximum size of header bytes (not including body), use 1 MB for now
        /// </summary>
        private const int MaxHeaderBytes = 1048576;

        /// <summary>
        /// Gets the e-mail message headers including the top N lines of message contents.
        /// </summary>
        /// <returns>Resulting bytes, internally these bytes are comparable with Mail_Message (MailMessage). Resulting method/headers equal "reader.ReadTopNLines()"</returns>
        /// <param name="stream">Mail message contents, will be read until the headers are fulfilled and/or N count is met</param>
        /// <param name="nrLines">Amount of lines to include. Specify zero(0) lines to only include the headers.</param>
        /// <exception cref="ArgumentNullException">If <paramref name="stream"/> is null.</exception>
        public static byte[] GetHeadersAndTopLines(Stream stream, int nrLines)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            var headers = new MemoryStream();
            var line = new MemoryStream();

            byte[] buffer = new byte[8192];

            bool endHeaders = false;
            int numLine = 0;
            bool stop = false;

            int nBytesRead;
            // Reads in 8 KB chunks; a line can span chunks because it accumulates in line until
            // its LF arrives.
            while (!stop && (nBytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < nBytesRead; i++)
                {
                    // Check for maximum header size, this prevents large header-only requests to cause memory issues
                    if ((headers.Length + line.Length) >= MaxHeaderBytes)
                    {
                        stop = true;
                        break;
                    }

                    line.WriteByte(buffer[i]);

                    // End of line, write contents to data if apporiopriate
                    if (buffer[i] == LineFeed)
                    {
                        // Must be checked before WriteAndReset clears the line buffer.
                        bool empty = IsEmptyLine(line);

                        WriteAndReset(line, target: headers);

                        // First empty line (blank) indicates the end of headers!
                        if (!endHeaders)
                        {
                            if (empty)
                            {
                                endHeaders = true;

                                // With nrLines of zero or less only the headers and the blank
                                // separator line are returned.
                                if (nrLines <= 0)
                                {
                                    // No additional body lines, stop now.
                                    stop = true;
                                    break;
                                }
                            }
                        }
                        else if (++numLine >= nrLines)
                        {
                            stop = true;
                            break;
                        }
                    }
                }
            }

            // Output last remaining line
            if (!stop)
            {
                // Input ended without a trailing LF or before the limit: keep the unterminated
                // last line.
                WriteAndReset(line, target: headers);
            }

            return headers.ToArray();
        }

        /// <summary>
        /// Skips empty buffers so a stream ending exactly on an LF writes nothing extra.
        /// </summary>
        private static void WriteAndReset(MemoryStream line, Stream target)
        {
            if (line.Length == 0)
            {
                return;
            }

            byte[] array = line.ToArray();
            target.Write(array, 0, array.Length);

            line.SetLength(0);
        }

        private static bool IsEmptyLine(MemoryStream line)
        {
            // GetBuffer may be larger than Length, so only the first Length bytes are inspected.
            byte[] buffer = line.GetBuffer();

            switch (line.Length)
            {
                case 1 when buffer[0] == LineFeed:    // <LF>
                    return true;

                case 2 when buffer[0] == CarriageReturn && buffer[1] == LineFeed:   // <CR><LF>
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Generates a "missing message" message that will be used as a placeholder for missing physical e-mail messages.
        /// </summary>
        /// <param name="message">Missing message object that contains data inserted into the message body</param>
        public static Mail_Message GenerateMessageMissing(MailMessage message = null)
        {
            // Create a new message indicating that data was not found
            var missing = new Mail_Message
            {
                MimeVersion = "1.0",
                MessageID = MIME_Utils.CreateMessageID(),
                Date = DateTime.Now,
                From = new Mail_t_MailboxList() { new Mail_t_Mailbox("system", "system") },
                To = new Mail_t_AddressList() { new Mail_t_Mailbox("system", "system") },
                Subject = "[MESSAGE MISSING] Message file no longer exists on server!",
            };

            var body = new MIME_b_MultipartMixed(new MIME_h_ContentType(MIME_MediaTypes.Multipart.mixed)
            {
                Param_Boundary = Guid.NewGuid().ToString().Replace('-', '.'),
            });

            missing.Body = body;

            // Create wrapper around text
            var wrapper = new MIME_Entity();
            var textPlain = new MIME_b_Text(MIME_MediaTypes.Text.plain);
            wrapper.Body = textPlain;

            // Generate the message body
            var builder = new StringBuilder();
            // Each known field is listed only if present, so a null message yields just this
            // heading line.
            builder.AppendLine("Message file was not found on the server, available information:").AppendLine();

            if (message != null)
            {
                _ = message.HeaderDate;

                builder.AppendLine("Date: " + message.HeaderDate.ToString());
            }

            if (message?.HeaderSubject != null)
            {
                builder.AppendLine("Subject: " + message.HeaderSubject);
            }

            if (message?.HeaderFrom != null)
            {
                builder.AppendLine("From: " + message.HeaderFrom);
            }

            if (message?.HeaderTo != null)
            {
                builder.AppendLine("To: " + message.HeaderTo);
            }

            if (message?.HeaderCc != null)
            {
                builder.AppendLine("Cc: " + message.HeaderCc);
            }

            if (message?.HeaderBcc != null)
            {
                builder.AppendLine("Bcc: " + message.HeaderBcc);
            }

            if (message?.FileName != null)
            {
                builder.AppendLine("Filename: " + message.FileName);
            }

            // Null message lifts the comparison to null, which is false, so Size appears only when
            // positive.
            if (message?.Size > 0)
            {
                builder.AppendLine("Size: " + message.Size.ToString());
            }

            string text = builder.ToString();
            // Quoted-printable with UTF-8 keeps non-ASCII header values from the stored row
            // readable.
            textPlain.SetText(MIME_TransferEncodings.QuotedPrintable, Encoding.UTF8, text);

            // Add text/plain part to the e-mail message
            body.BodyParts.Add(wrapper);

            return missing;
        }

        /// <summary>
        /// Generates a "bad message" message that will be used as a placeholder for messages that failed to be parsed correctly as MIME messages
        /// </summary>
        /// <param name="message">Message stream</param>
        public static Mail_Message GenerateBadMessage(Stream message)
        {
            // The stream is read into the attachment, so it must be positioned where the raw data
            // should start.
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            // Create a new message indicating that a message file could not be fully processed
            var missing = new Mail_Message
            {
                MimeVersion = "1.0",
                MessageID = MIME_Utils.CreateMessageID(),
                Date = DateTime.Now,
                From = new Mail_t_MailboxList() { new Mail_t_Mailbox("system", "system") },
                To = new Mail_t_AddressList() { new Mail_t_Mailbox("system", "system") },
                Subject = "[BAD MESSAGE] Bad message, message parsing failed !",
            };

            var body = new MIME_b_MultipartMixed(new MIME_h_ContentType(MIME_MediaTypes.Multipart.mixed)
            {
                Param_Boundary = Guid.NewGuid().ToString().Replace('-', '.'),
            });

            missing.Body = body;

            // Create wrapper around text
            var wrapper = new MIME_Entity();
            var textPlain = new MIME_b_Text(MIME_MediaTypes.Text.plain);
            wrapper.Body = textPlain;

            // Generate the message body
            textPlain.SetText(MIME_TransferEncodings.QuotedPrintable, Encoding.UTF8, "NOTE: Bad message, message parsing failed.\r\n\r\nOriginal message attached as 'data.eml'\r\n");

            // Add text/plain part to the e-mail message
            body.BodyParts.Add(wrapper);

            // Attach the original message data as an eml attachment
            var data = new MIME_Entity()
            {
                ContentDisposition = new MIME_h_ContentDisposition(MIME_DispositionTypes.Attachment)
                {
                    Param_FileName = "data.eml",
                },
            };

            var dataBody = new MIME_b_Application(MIME_MediaTypes.Application.octet_stream);
            data.Body = dataBody;

            // Base64 carries the raw bytes unchanged, so a message that failed to parse can still
            // be retrieved as data.eml.
            dataBody.SetData(message, MIME_TransferEncodings.Base64);

            body.BodyParts.Add(data);

            return missing;
        }
    }
}
