// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: IMAP helpers (flag lists, rights, mailbox-name encoding, dates, strings).

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// IMAP helpers. Message flags are handled without their backslash ("Seen", not "\Seen"); the backslash is
    /// added back only when flags are sent.
    /// </summary>
    public static class IMAP_Utils
    {
        private static readonly string[] SystemFlags = { "Seen", "Answered", "Flagged", "Deleted", "Draft", "Recent" };

        /// <summary>
        /// Gets the rights string of RFC 4314 for the flags.
        /// </summary>
        public static string ACL_to_String(IMAP_ACL_Flags flags)
        {
            return flags == IMAP_ACL_Flags.All ? "lrswipkxtea" : string.Empty;
        }

        /// <summary>
        /// Returns the flags with the added ones appended, each flag once (compared without case).
        /// </summary>
        public static string[] MessageFlagsAdd(string[] flags, string[] flagsToAdd)
        {
            var result = new List<string>(flags ?? new string[0]);
            foreach (string flag in flagsToAdd ?? new string[0])
            {
                if (!result.Contains(flag, StringComparer.OrdinalIgnoreCase))
                {
                    result.Add(flag);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Returns the flags without the removed ones (compared without case).
        /// </summary>
        public static string[] MessageFlagsRemove(string[] flags, string[] flagsToRemove)
        {
            string[] remove = flagsToRemove ?? new string[0];
            return (flags ?? new string[0]).Where(f => !remove.Contains(f, StringComparer.OrdinalIgnoreCase)).ToArray();
        }

        /// <summary>
        /// Gets a flag as handled by the events: without its backslash, system flags in their usual case.
        /// </summary>
        internal static string FlagFromWire(string flag)
        {
            if (!flag.StartsWith("\\", StringComparison.Ordinal))
            {
                return flag;
            }

            string name = flag.Substring(1);
            return SystemFlags.FirstOrDefault(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase)) ?? name;
        }

        /// <summary>
        /// Gets a parenthesized flag list as sent: system flags (or, for mailbox attributes, every item) get
        /// their backslash.
        /// </summary>
        internal static string FlagsToWire(IEnumerable<string> flags, bool attributes)
        {
            var items = new List<string>();
            foreach (string flag in flags ?? new string[0])
            {
                string name = flag.TrimStart('\\');
                string system = SystemFlags.FirstOrDefault(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase));
                items.Add(attributes || system != null ? "\\" + (system ?? name) : name);
            }

            return "(" + string.Join(" ", items) + ")";
        }

        /// <summary>
        /// Tells whether the flag list holds the flag (compared without case).
        /// </summary>
        internal static bool HasFlag(IEnumerable<string> flags, string flag)
        {
            return flags != null && flags.Contains(flag, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets a string as sent: quoted when it is 7-bit text without line breaks, otherwise a literal.
        /// </summary>
        internal static string Quote(string value)
        {
            if (value.Any(c => c == '\0' || c == '\r' || c == '\n' || c > 0x7e))
            {
                return "{" + Encoding.UTF8.GetByteCount(value).ToString(CultureInfo.InvariantCulture) + "}\r\n" + value;
            }

            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Gets a mailbox name as sent: modified UTF-7 (RFC 3501 5.1.3), quoted.
        /// </summary>
        internal static string EncodeMailbox(string name)
        {
            var sb = new StringBuilder();
            int i = 0;
            while (i < name.Length)
            {
                char c = name[i];
                if (c >= 0x20 && c <= 0x7e)
                {
                    sb.Append(c == '&' ? "&-" : c.ToString());
                    i++;
                    continue;
                }

                int start = i;
                while (i < name.Length && (name[i] < 0x20 || name[i] > 0x7e))
                {
                    i++;
                }

                string base64 = Convert.ToBase64String(Encoding.BigEndianUnicode.GetBytes(name.Substring(start, i - start)));
                sb.Append('&').Append(base64.TrimEnd('=').Replace('/', ',')).Append('-');
            }

            return Quote(sb.ToString());
        }

        /// <summary>
        /// Decodes a mailbox name from modified UTF-7 (RFC 3501 5.1.3).
        /// </summary>
        internal static string DecodeMailbox(string name)
        {
            var sb = new StringBuilder();
            int i = 0;
            while (i < name.Length)
            {
                int amp = name.IndexOf('&', i);
                int dash = amp < 0 ? -1 : name.IndexOf('-', amp);
                if (amp < 0 || dash < 0)
                {
                    sb.Append(name, i, name.Length - i);
                    break;
                }

                sb.Append(name, i, amp - i);
                string base64 = name.Substring(amp + 1, dash - amp - 1).Replace(',', '/');
                if (base64.Length == 0)
                {
                    sb.Append('&');
                }
                else
                {
                    base64 = base64.PadRight(base64.Length + ((4 - (base64.Length % 4)) % 4), '=');
                    sb.Append(Encoding.BigEndianUnicode.GetString(Convert.FromBase64String(base64)));
                }

                i = dash + 1;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gets a date-time as sent in INTERNALDATE: "dd-MMM-yyyy HH:mm:ss +zzzz".
        /// </summary>
        internal static string DateTimeToString(DateTime value)
        {
            DateTimeOffset offsetValue = value.Kind == DateTimeKind.Utc ? new DateTimeOffset(value) : new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Local));
            TimeSpan offset = offsetValue.Offset;
            string zone = (offset < TimeSpan.Zero ? "-" : "+") + offset.Duration().ToString("hhmm", CultureInfo.InvariantCulture);
            return offsetValue.ToString("dd-MMM-yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " " + zone;
        }

        /// <summary>
        /// Parses an IMAP date ("1-Feb-1994").
        /// </summary>
        /// <exception cref="FormatException">The text is not a date.</exception>
        internal static DateTime ParseDate(string value)
        {
            return DateTime.ParseExact(value.Trim(), "d-MMM-yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses an IMAP date-time ("17-Jul-1996 02:44:25 -0700") into local time.
        /// </summary>
        /// <exception cref="FormatException">The text is not a date-time.</exception>
        internal static DateTime ParseDateTime(string value)
        {
            string text = value.Trim();
            int space = text.LastIndexOf(' ');
            string zone = text.Substring(space + 1);
            if (zone.Length != 5)
            {
                throw new FormatException("Invalid date-time '" + value + "'.");
            }

            text = text.Substring(0, space) + " " + zone.Substring(0, 3) + ":" + zone.Substring(3);
            return DateTimeOffset.ParseExact(text, "d-MMM-yyyy HH:mm:ss zzz", CultureInfo.InvariantCulture).LocalDateTime;
        }
    }
}
