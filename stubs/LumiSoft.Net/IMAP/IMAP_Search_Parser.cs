// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: parses SEARCH criteria into search keys.

using System;
using System.Globalization;

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// Parses the criteria of a SEARCH command (RFC 3501 6.4.4) into a tree of <see cref="IMAP_Search_Key"/>.
    /// </summary>
    internal static class IMAP_Search_Parser
    {
        /// <summary>
        /// Reads "[CHARSET name] key *(SP key)" to the end of the command. Strings are read as UTF-8, which
        /// US-ASCII is a part of.
        /// </summary>
        /// <exception cref="FormatException">The criteria are not valid.</exception>
        internal static IMAP_Search_Key_Group Parse(IMAP_Reader reader)
        {
            var group = new IMAP_Search_Key_Group();
            while (!reader.AtEnd)
            {
                if (group.Keys.Count > 0)
                {
                    reader.Space();
                }

                if (reader.Peek == '(')
                {
                    group.Keys.Add(ParseGroup(reader));
                    continue;
                }

                string word = reader.Atom();
                if (group.Keys.Count == 0 && string.Equals(word, "CHARSET", StringComparison.OrdinalIgnoreCase))
                {
                    reader.Space();
                    reader.AString();
                    reader.Space();
                    word = reader.Atom();
                }

                group.Keys.Add(ParseKey(reader, word));
            }

            if (group.Keys.Count == 0)
            {
                throw new FormatException("Search criteria expected.");
            }

            return group;
        }

        private static IMAP_Search_Key ParseKey(IMAP_Reader reader)
        {
            return reader.Peek == '(' ? ParseGroup(reader) : ParseKey(reader, reader.Atom());
        }

        private static IMAP_Search_Key_Group ParseGroup(IMAP_Reader reader)
        {
            var group = new IMAP_Search_Key_Group();
            reader.Expect('(');
            while (reader.Peek != ')')
            {
                if (group.Keys.Count > 0)
                {
                    reader.Space();
                }

                group.Keys.Add(ParseKey(reader));
            }

            reader.Expect(')');
            return group;
        }

        private static IMAP_Search_Key ParseKey(IMAP_Reader reader, string word)
        {
            switch (word.ToUpperInvariant())
            {
                case "ALL": return new IMAP_Search_Key_All();
                case "ANSWERED": return new IMAP_Search_Key_Answered();
                case "DELETED": return new IMAP_Search_Key_Deleted();
                case "DRAFT": return new IMAP_Search_Key_Draft();
                case "FLAGGED": return new IMAP_Search_Key_Flagged();
                case "NEW": return new IMAP_Search_Key_New();
                case "OLD": return new IMAP_Search_Key_Old();
                case "RECENT": return new IMAP_Search_Key_Recent();
                case "SEEN": return new IMAP_Search_Key_Seen();
                case "UNANSWERED": return new IMAP_Search_Key_Unanswered();
                case "UNDELETED": return new IMAP_Search_Key_Undeleted();
                case "UNDRAFT": return new IMAP_Search_Key_Undraft();
                case "UNFLAGGED": return new IMAP_Search_Key_Unflagged();
                case "UNSEEN": return new IMAP_Search_Key_Unseen();
                case "BCC": return new IMAP_Search_Key_Bcc(Argument(reader));
                case "BODY": return new IMAP_Search_Key_Body(Argument(reader));
                case "CC": return new IMAP_Search_Key_Cc(Argument(reader));
                case "FROM": return new IMAP_Search_Key_From(Argument(reader));
                case "SUBJECT": return new IMAP_Search_Key_Subject(Argument(reader));
                case "TEXT": return new IMAP_Search_Key_Text(Argument(reader));
                case "TO": return new IMAP_Search_Key_To(Argument(reader));
                case "KEYWORD": return new IMAP_Search_Key_Keyword(IMAP_Utils.FlagFromWire(Argument(reader)));
                case "UNKEYWORD": return new IMAP_Search_Key_Not(new IMAP_Search_Key_Keyword(IMAP_Utils.FlagFromWire(Argument(reader))));
                case "BEFORE": return new IMAP_Search_Key_Before(IMAP_Utils.ParseDate(Argument(reader)));
                case "ON": return new IMAP_Search_Key_On(IMAP_Utils.ParseDate(Argument(reader)));
                case "SINCE": return new IMAP_Search_Key_Since(IMAP_Utils.ParseDate(Argument(reader)));
                case "SENTBEFORE": return new IMAP_Search_Key_SentBefore(IMAP_Utils.ParseDate(Argument(reader)));
                case "SENTON": return new IMAP_Search_Key_SentOn(IMAP_Utils.ParseDate(Argument(reader)));
                case "SENTSINCE": return new IMAP_Search_Key_SentSince(IMAP_Utils.ParseDate(Argument(reader)));
                case "LARGER": return new IMAP_Search_Key_Larger(ParseNumber(Argument(reader)));
                case "SMALLER": return new IMAP_Search_Key_Smaller(ParseNumber(Argument(reader)));
                case "UID": return new IMAP_Search_Key_Uid(IMAP_t_SeqSet.Parse(Argument(reader)));
                case "HEADER":
                    string fieldName = Argument(reader);
                    return new IMAP_Search_Key_Header(fieldName, Argument(reader));
                case "NOT":
                    reader.Space();
                    return new IMAP_Search_Key_Not(ParseKey(reader));
                case "OR":
                    reader.Space();
                    IMAP_Search_Key first = ParseKey(reader);
                    reader.Space();
                    return new IMAP_Search_Key_Or(first, ParseKey(reader));
                default:
                    if (char.IsDigit(word[0]) || word[0] == '*')
                    {
                        return new IMAP_Search_Key_SeqSet(IMAP_t_SeqSet.Parse(word));
                    }

                    throw new FormatException("Unknown search key '" + word + "'.");
            }
        }

        private static string Argument(IMAP_Reader reader)
        {
            reader.Space();
            return reader.AString();
        }

        private static long ParseNumber(string text)
        {
            if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out long number))
            {
                throw new FormatException("Number expected.");
            }

            return number;
        }
    }
}
