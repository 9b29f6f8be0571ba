// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: an IMAP sequence set.

using System;
using System.Collections.Generic;
using System.Globalization;

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// A sequence set (RFC 3501 9, sequence-set): comma-separated numbers and ranges such as "1,3:5,7:*".
    /// </summary>
    public class IMAP_t_SeqSet
    {
        private readonly string value;

        private IMAP_t_SeqSet(string value, Range_long[] items)
        {
            this.value = value;
            this.Items = items;
        }

        /// <summary>
        /// Gets the items in the order written; "*" is <see cref="long.MaxValue"/>.
        /// </summary>
        public Range_long[] Items { get; }

        /// <summary>
        /// Parses a sequence set.
        /// </summary>
        /// <exception cref="FormatException">The text is not a sequence set.</exception>
        public static IMAP_t_SeqSet Parse(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new FormatException("Empty sequence set.");
            }

            var items = new List<Range_long>();
            foreach (string item in value.Split(','))
            {
                int colon = item.IndexOf(':');
                long start = ParseNumber(colon < 0 ? item : item.Substring(0, colon));
                long end = colon < 0 ? start : ParseNumber(item.Substring(colon + 1));
                items.Add(new Range_long(start, end));
            }

            return new IMAP_t_SeqSet(value, items.ToArray());
        }

        /// <summary>
        /// Returns the set as written.
        /// </summary>
        public override string ToString()
        {
            return this.value;
        }

        /// <summary>
        /// Tells whether the set holds the value, with "*" standing for <paramref name="largest"/>.
        /// </summary>
        internal bool Contains(long number, long largest)
        {
            foreach (Range_long range in this.Items)
            {
                long start = range.Start == long.MaxValue ? largest : range.Start;
                long end = range.End == long.MaxValue ? largest : range.End;
                if (number >= Math.Min(start, end) && number <= Math.Max(start, end))
                {
                    return true;
                }
            }

            return false;
        }

        private static long ParseNumber(string text)
        {
            if (text == "*")
            {
                return long.MaxValue;
            }

            if (text.Length == 0 || text[0] == '+' || !long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out long number) || number <= 0)
            {
                throw new FormatException("Invalid sequence set value '" + text + "'.");
            }

            return number;
        }
    }
}
