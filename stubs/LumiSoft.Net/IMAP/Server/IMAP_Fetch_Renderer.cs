// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: renders FETCH responses from a message (ENVELOPE, BODYSTRUCTURE, sections).

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;
using MimeKit.Utils;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// Renders one FETCH response (RFC 3501 7.4.2) from the session's message info and, where the items need
    /// it, the message. Body sections are cut from the message written with CRLF line ends; part numbers follow
    /// RFC 3501 6.4.5.
    /// </summary>
    internal static class IMAP_Fetch_Renderer
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private static readonly byte[] BlankLine = { (byte)'\r', (byte)'\n' };

        /// <summary>
        /// Renders "* seq FETCH (...)" with its line end.
        /// </summary>
        /// <param name="seqNo">Sequence number.</param>
        /// <param name="info">Message info (FLAGS, UID, INTERNALDATE, RFC822.SIZE).</param>
        /// <param name="message">The message; null when no item needs it.</param>
        /// <param name="items">Items to render.</param>
        /// <param name="addFlags">Whether to add FLAGS when no item asks for them (after an implicit \Seen).</param>
        internal static byte[] Render(long seqNo, IMAP_MessageInfo info, MimeMessage message, IList<IMAP_Fetch_Item> items, bool addFlags)
        {
            var result = new MemoryStream();
            Write(result, "* " + seqNo.ToString(CultureInfo.InvariantCulture) + " FETCH (");
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0)
                {
                    Write(result, " ");
                }

                RenderItem(items[i], info, message, result);
            }

            if (addFlags && !items.Any(item => item.Name == "FLAGS"))
            {
                Write(result, " FLAGS " + IMAP_Utils.FlagsToWire(info.Flags, false));
            }

            Write(result, ")\r\n");
            return result.ToArray();
        }

        private static void RenderItem(IMAP_Fetch_Item item, IMAP_MessageInfo info, MimeMessage message, Stream output)
        {
            switch (item.Name)
            {
                case "FLAGS":
                    Write(output, "FLAGS " + IMAP_Utils.FlagsToWire(info.Flags, false));
                    return;
                case "UID":
                    Write(output, "UID " + info.UID.ToString(CultureInfo.InvariantCulture));
                    return;
                case "INTERNALDATE":
                    Write(output, "INTERNALDATE \"" + IMAP_Utils.DateTimeToString(info.InternalDate) + "\"");
                    return;
                case "RFC822.SIZE":
                    Write(output, "RFC822.SIZE " + info.Size.ToString(CultureInfo.InvariantCulture));
                    return;
                case "ENVELOPE":
                    Write(output, "ENVELOPE " + Envelope(message));
                    return;
                case "BODYSTRUCTURE":
                    Write(output, "BODYSTRUCTURE " + BodyStructure(message.Body, true));
                    return;
                case "RFC822":
                    Literal(output, "RFC822", Serialize(message));
                    return;
                case "RFC822.HEADER":
                    Literal(output, "RFC822.HEADER", Split(Serialize(message)).Key);
                    return;
                case "RFC822.TEXT":
                    Literal(output, "RFC822.TEXT", Split(Serialize(message)).Value);
                    return;
            }

            if (item.Section == null)
            {
                Write(output, "BODY " + BodyStructure(message.Body, false));
                return;
            }

            byte[] data = Section(message, item.Section);
            string label = "BODY[" + item.Section + "]";
            if (item.PartialStart >= 0)
            {
                long start = Math.Min(item.PartialStart, data.Length);
                long length = Math.Min(item.PartialLength, data.Length - start);
                data = data.Skip((int)start).Take((int)length).ToArray();
                label += "<" + item.PartialStart.ToString(CultureInfo.InvariantCulture) + ">";
            }

            Literal(output, label, data);
        }

        private static void Literal(Stream output, string label, byte[] data)
        {
            Write(output, label + " {" + data.Length.ToString(CultureInfo.InvariantCulture) + "}\r\n");
            output.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Gets the octets of a body section: "", HEADER, HEADER.FIELDS[.NOT] (list), TEXT, or a part number
        /// optionally followed by HEADER..., TEXT or MIME.
        /// </summary>
        private static byte[] Section(MimeMessage message, string section)
        {
            string spec = section;
            string[] fields = null;
            int paren = section.IndexOf('(');
            if (paren >= 0)
            {
                spec = section.Substring(0, paren).Trim();
                fields = section.Substring(paren + 1).TrimEnd(')', ' ')
                    .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(f => f.Trim('"'))
                    .ToArray();
            }

            string[] tokens = spec.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            int numbers = tokens.TakeWhile(t => t.All(char.IsDigit)).Count();
            string keyword = string.Join(".", tokens.Skip(numbers)).ToUpperInvariant();

            object target = message;
            if (numbers > 0)
            {
                MimeEntity entity = ResolvePart(message, tokens.Take(numbers).Select(int.Parse).ToArray());
                if (entity == null)
                {
                    return new byte[0];
                }

                if (keyword == "MIME")
                {
                    return Split(Serialize(entity)).Key;
                }

                if (keyword.Length == 0)
                {
                    return Split(Serialize(entity)).Value;
                }

                if (!(entity is MessagePart part) || part.Message == null)
                {
                    return new byte[0];
                }

                target = part.Message;
            }

            byte[] whole = Serialize(target);
            switch (keyword)
            {
                case "":
                    return whole;
                case "HEADER":
                    return Split(whole).Key;
                case "TEXT":
                    return Split(whole).Value;
                case "HEADER.FIELDS":
                case "HEADER.FIELDS.NOT":
                    return FilterHeader(Split(whole).Key, fields ?? new string[0], keyword == "HEADER.FIELDS.NOT");
                default:
                    throw new FormatException("Unknown section '" + section + "'.");
            }
        }

        /// <summary>
        /// Finds a part by its IMAP part number; part 1 of a message that is not multipart is its body.
        /// </summary>
        private static MimeEntity ResolvePart(MimeMessage message, int[] path)
        {
            MimeEntity entity = null;
            foreach (int number in path)
            {
                MimeEntity container = entity == null ? message.Body : (entity is MessagePart part ? part.Message?.Body : entity);
                if (container is Multipart multipart)
                {
                    entity = number >= 1 && number <= multipart.Count ? multipart[number - 1] : null;
                }
                else
                {
                    entity = number == 1 ? container : null;
                }

                if (entity == null)
                {
                    return null;
                }
            }

            return entity;
        }

        private static byte[] Serialize(object value)
        {
            using (var stream = new MemoryStream())
            {
                if (value is MimeMessage message)
                {
                    message.WriteTo(Mail.Mail_Message.NewFormatOptions(), stream);
                }
                else
                {
                    ((MimeEntity)value).WriteTo(Mail.Mail_Message.NewFormatOptions(), stream);
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Splits written octets into the header block (with its blank line) and the body.
        /// </summary>
        private static KeyValuePair<byte[], byte[]> Split(byte[] data)
        {
            int end = -1;
            if (data.Length >= 2 && data[0] == '\r' && data[1] == '\n')
            {
                end = 2;
            }
            else
            {
                for (int i = 0; i + 3 < data.Length; i++)
                {
                    if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n')
                    {
                        end = i + 4;
                        break;
                    }
                }
            }

            if (end < 0)
            {
                return new KeyValuePair<byte[], byte[]>(data.Concat(BlankLine).ToArray(), new byte[0]);
            }

            return new KeyValuePair<byte[], byte[]>(data.Take(end).ToArray(), data.Skip(end).ToArray());
        }

        /// <summary>
        /// Keeps (or, with <paramref name="exclude"/>, drops) the header fields with the given names.
        /// </summary>
        private static byte[] FilterHeader(byte[] header, string[] names, bool exclude)
        {
            var sb = new StringBuilder();
            bool keep = false;
            foreach (string line in Latin1.GetString(header).Split(new[] { "\r\n" }, StringSplitOptions.None))
            {
                if (line.Length == 0)
                {
                    continue;
                }

                if (line[0] != ' ' && line[0] != '\t')
                {
                    int colon = line.IndexOf(':');
                    string name = (colon < 0 ? line : line.Substring(0, colon)).Trim();
                    keep = names.Contains(name, StringComparer.OrdinalIgnoreCase) != exclude;
                }

                if (keep)
                {
                    sb.Append(line).Append("\r\n");
                }
            }

            return Latin1.GetBytes(sb.Append("\r\n").ToString());
        }

        /// <summary>
        /// Renders the ENVELOPE structure (RFC 3501 7.4.2).
        /// </summary>
        private static string Envelope(MimeMessage message)
        {
            InternetAddressList from = message.From;
            InternetAddressList sender = message.Sender != null ? new InternetAddressList(new[] { message.Sender }) : from;
            InternetAddressList replyTo = message.ReplyTo.Count > 0 ? message.ReplyTo : from;
            return "(" + string.Join(" ", new[]
            {
                RawHeader(message.Headers, HeaderId.Date),
                RawHeader(message.Headers, HeaderId.Subject),
                Addresses(from),
                Addresses(sender),
                Addresses(replyTo),
                Addresses(message.To),
                Addresses(message.Cc),
                Addresses(message.Bcc),
                RawHeader(message.Headers, HeaderId.InReplyTo),
                RawHeader(message.Headers, HeaderId.MessageId),
            }) + ")";
        }

        /// <summary>
        /// Gets a header value as written (unfolded, encoded words kept), or NIL.
        /// </summary>
        private static string RawHeader(HeaderList headers, HeaderId id)
        {
            Header header = headers.FirstOrDefault(h => h.Id == id);
            if (header == null)
            {
                return "NIL";
            }

            string value = Encoding.UTF8.GetString(header.RawValue).Replace("\r", string.Empty).Replace("\n", string.Empty).Trim();
            return IMAP_Utils.Quote(value);
        }

        private static string Addresses(InternetAddressList list)
        {
            if (list == null || list.Count == 0)
            {
                return "NIL";
            }

            var sb = new StringBuilder("(");
            foreach (InternetAddress address in list)
            {
                if (address is GroupAddress group)
                {
                    sb.Append("(NIL NIL ").Append(IMAP_Utils.Quote(group.Name ?? string.Empty)).Append(" NIL)");
                    foreach (MailboxAddress member in group.Members.OfType<MailboxAddress>())
                    {
                        sb.Append(Mailbox(member));
                    }

                    sb.Append("(NIL NIL NIL NIL)");
                }
                else if (address is MailboxAddress mailbox)
                {
                    sb.Append(Mailbox(mailbox));
                }
            }

            return sb.Append(")").ToString();
        }

        private static string Mailbox(MailboxAddress mailbox)
        {
            string name = NString(string.IsNullOrEmpty(mailbox.Name) ? null : EncodePhrase(mailbox.Name));
            string address = mailbox.Address ?? string.Empty;
            int at = address.LastIndexOf('@');
            string local = at < 0 ? address : address.Substring(0, at);
            string domain = at < 0 ? string.Empty : address.Substring(at + 1);
            return "(" + name + " NIL " + IMAP_Utils.Quote(local) + " " + IMAP_Utils.Quote(domain) + ")";
        }

        private static string EncodePhrase(string text)
        {
            return text.All(c => c < 0x80) ? text : Encoding.ASCII.GetString(Rfc2047.EncodePhrase(Encoding.UTF8, text));
        }

        /// <summary>
        /// Renders BODYSTRUCTURE (with extension data) or BODY (without) for an entity (RFC 3501 7.4.2).
        /// </summary>
        private static string BodyStructure(MimeEntity entity, bool extensible)
        {
            ContentType type = entity.ContentType;
            if (entity is Multipart multipart)
            {
                var sb = new StringBuilder("(");
                foreach (MimeEntity child in multipart)
                {
                    sb.Append(BodyStructure(child, extensible));
                }

                sb.Append(' ').Append(IMAP_Utils.Quote(type.MediaSubtype));
                if (extensible)
                {
                    sb.Append(' ').Append(Parameters(type.Parameters)).Append(' ').Append(Extension(entity));
                }

                return sb.Append(')').ToString();
            }

            byte[] body = Split(Serialize(entity)).Value;
            var part = new StringBuilder("(");
            part.Append(IMAP_Utils.Quote(type.MediaType)).Append(' ').Append(IMAP_Utils.Quote(type.MediaSubtype)).Append(' ')
                .Append(Parameters(type.Parameters)).Append(' ')
                .Append(NString(entity.Headers[HeaderId.ContentId])).Append(' ')
                .Append(NString(entity.Headers[HeaderId.ContentDescription])).Append(' ')
                .Append(IMAP_Utils.Quote((entity.Headers[HeaderId.ContentTransferEncoding] ?? "7BIT").Trim().ToUpperInvariant())).Append(' ')
                .Append(body.Length.ToString(CultureInfo.InvariantCulture));

            if (entity is MessagePart message && message.Message != null && type.IsMimeType("message", "rfc822"))
            {
                part.Append(' ').Append(Envelope(message.Message)).Append(' ').Append(BodyStructure(message.Message.Body, extensible)).Append(' ').Append(Lines(body));
            }
            else if (type.IsMimeType("text", "*"))
            {
                part.Append(' ').Append(Lines(body));
            }

            if (extensible)
            {
                part.Append(' ').Append(NString(entity.Headers[HeaderId.ContentMd5])).Append(' ').Append(Extension(entity));
            }

            return part.Append(')').ToString();
        }

        /// <summary>
        /// Renders disposition, language and location.
        /// </summary>
        private static string Extension(MimeEntity entity)
        {
            string disposition = entity.ContentDisposition == null ? "NIL"
                : "(" + IMAP_Utils.Quote(entity.ContentDisposition.Disposition) + " " + Parameters(entity.ContentDisposition.Parameters) + ")";
            string[] languages = (entity.Headers[HeaderId.ContentLanguage] ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
            string language = languages.Length == 0 ? "NIL" : "(" + string.Join(" ", languages.Select(IMAP_Utils.Quote)) + ")";
            return disposition + " " + language + " " + NString(entity.Headers[HeaderId.ContentLocation]);
        }

        private static string Parameters(ParameterList parameters)
        {
            if (parameters.Count == 0)
            {
                return "NIL";
            }

            return "(" + string.Join(" ", parameters.Select(p => IMAP_Utils.Quote(p.Name) + " " + IMAP_Utils.Quote(p.Value ?? string.Empty))) + ")";
        }

        private static string Lines(byte[] body)
        {
            int lines = body.Count(b => b == '\n');
            if (body.Length > 0 && body[body.Length - 1] != '\n')
            {
                lines++;
            }

            return lines.ToString(CultureInfo.InvariantCulture);
        }

        private static string NString(string value)
        {
            return value == null ? "NIL" : IMAP_Utils.Quote(value.Trim());
        }

        private static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
