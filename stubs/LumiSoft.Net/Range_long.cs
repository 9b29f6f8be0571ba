// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: one item of an IMAP sequence set.

namespace LumiSoft.Net
{
    /// <summary>
    /// One item of a sequence set: a single value (Start == End) or a range. The range may be reversed
    /// ("10:3"), and "*" is given as <see cref="long.MaxValue"/>.
    /// </summary>
    public class Range_long
    {
        internal Range_long(long start, long end)
        {
            this.Start = start;
            this.End = end;
        }

        /// <summary>
        /// Gets the first value as written.
        /// </summary>
        public long Start { get; }

        /// <summary>
        /// Gets the last value as written.
        /// </summary>
        public long End { get; }
    }
}
