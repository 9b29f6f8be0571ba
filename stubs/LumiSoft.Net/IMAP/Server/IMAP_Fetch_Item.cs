// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: one data item of a FETCH command.

using System;
using System.Collections.Generic;
using System.Globalization;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// One data item of a FETCH command (RFC 3501 6.4.5), e.g. FLAGS or BODY.PEEK[1.MIME]&lt;0.100&gt;.
    /// </summary>
    internal sealed class IMAP_Fetch_Item
    {
        private static readonly string[] SimpleItems =
        {
            "FLAGS", "UID", "INTERNALDATE", "RFC822.SIZE", "ENVELOPE", "BODYSTRUCTURE", "BODY", "RFC822", "RFC822.HEADER", "RFC822.TEXT",
        };

        private IMAP_Fetch_Item(string name)
        {
            this.Name = name;
        }

        /// <summary>
        /// Gets the item name in upper case ("BODY" and "BODY.PEEK" for section items).
        /// </summary>
        internal string Name { get; }

        /// <summary>
        /// Gets the section as written between the brackets; null when the item has none.
        /// </summary>
        internal string Section { get; private set; }

        /// <summary>
        /// Gets the first octet of a partial fetch; -1 for the whole section.
        /// </summary>
        internal long PartialStart { get; private set; } = -1;

        /// <summary>
        /// Gets the octet count of a partial fetch.
        /// </summary>
        internal long PartialLength { get; private set; }

        /// <summary>
        /// Gets whether fetching the item sets \Seen (RFC 3501 6.4.5).
        /// </summary>
        internal bool SetsSeen => this.Name == "RFC822" || this.Name == "RFC822.TEXT" || (this.Section != null && this.Name == "BODY");

        /// <summary>
        /// Gets how much of the message the item needs; null when the message info is enough.
        /// </summary>
        internal IMAP_Fetch_DataType? DataType
        {
            get
            {
                if (this.Section != null)
                {
                    string section = this.Section.ToUpperInvariant();
                    return section == "HEADER" || section.StartsWith("HEADER.FIELDS", StringComparison.Ordinal) ? IMAP_Fetch_DataType.MessageHeader : IMAP_Fetch_DataType.FullMessage;
                }

                switch (this.Name)
                {
                    case "ENVELOPE":
                    case "RFC822.HEADER":
                        return IMAP_Fetch_DataType.MessageHeader;
                    case "BODY":
                    case "BODYSTRUCTURE":
                        return IMAP_Fetch_DataType.MessageStructure;
                    case "RFC822":
                    case "RFC822.TEXT":
                        return IMAP_Fetch_DataType.FullMessage;
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Creates a plain item.
        /// </summary>
        internal static IMAP_Fetch_Item Create(string name)
        {
            return new IMAP_Fetch_Item(name);
        }

        /// <summary>
        /// Reads the items of a FETCH command: a macro (ALL, FAST, FULL), one item or a parenthesized list.
        /// </summary>
        /// <exception cref="FormatException">The items are not valid.</exception>
        internal static List<IMAP_Fetch_Item> ParseList(IMAP_Reader reader)
        {
            var items = new List<IMAP_Fetch_Item>();
            if (reader.Peek != '(')
            {
                items.AddRange(ParseItem(reader));
                return items;
            }

            reader.Expect('(');
            while (reader.Peek != ')')
            {
                if (items.Count > 0)
                {
                    reader.Space();
                }

                items.AddRange(ParseItem(reader));
            }

            reader.Expect(')');
            return items;
        }

        private static IEnumerable<IMAP_Fetch_Item> ParseItem(IMAP_Reader reader)
        {
            string name = reader.ReadWhile(c => char.IsLetterOrDigit(c) || c == '.').ToUpperInvariant();
            switch (name)
            {
                case "ALL":
                    return Macro("FLAGS", "INTERNALDATE", "RFC822.SIZE", "ENVELOPE");
                case "FAST":
                    return Macro("FLAGS", "INTERNALDATE", "RFC822.SIZE");
                case "FULL":
                    return Macro("FLAGS", "INTERNALDATE", "RFC822.SIZE", "ENVELOPE", "BODY");
            }

            var item = new IMAP_Fetch_Item(name);
            if ((name == "BODY" || name == "BODY.PEEK") && reader.Peek == '[')
            {
                reader.Expect('[');
                item.Section = reader.ReadWhile(c => c != ']');
                reader.Expect(']');
                if (reader.Peek == '<')
                {
                    reader.Expect('<');
                    item.PartialStart = Number(reader);
                    reader.Expect('.');
                    item.PartialLength = Number(reader);
                    reader.Expect('>');
                }
            }
            else if (Array.IndexOf(SimpleItems, name) < 0)
            {
                throw new FormatException("Unknown FETCH item '" + name + "'.");
            }

            return new[] { item };
        }

        private static IEnumerable<IMAP_Fetch_Item> Macro(params string[] names)
        {
            return Array.ConvertAll(names, n => new IMAP_Fetch_Item(n));
        }

        private static long Number(IMAP_Reader reader)
        {
            if (!long.TryParse(reader.ReadWhile(char.IsDigit), NumberStyles.None, CultureInfo.InvariantCulture, out long number))
            {
                throw new FormatException("Number expected.");
            }

            return number;
        }
    }
}
