/*
 * Formats a byte count as a readable size with a 1024-based unit suffix, sending negatives through
 * recursion and returning zero as a fixed string.
 */
using System;

namespace GaldaTro.Orilla.Common.Handlers
{
    public static class FileSizeHelper
    {
        /// <summary>
        /// Gets a string value that represents the file size of the specified value.
        /// </summary>
        /// <param name="value">The file size.</param>
        /// <param name="decimalPlaces">The number of decimal places.</param>
        /// <returns>Return a <see cref="string"/> value that represents the file size of the specified value.</returns>
        public static string GetFileSizeString(long value, int decimalPlaces = 0)
        {
            if (value < 0)
            {
                return "-" + GetFileSizeString(-value, decimalPlaces);
            }

            if (value == 0)
            {
                return "0 B";
            }

            // i is the largest power of 1024 not above value, and d is value scaled down by it.
            // For example, 1536 bytes gives i = 1 and d = 1.5, shown as "1.5 kB" with one decimal
            // place.
            var i = (int)Math.Log(value, 1024);
            decimal d = value;
            d /= (1L << (i * 10));

            // This moves up one unit when the rounded value would need four digits. For example,
            // 1,048,000 bytes gives 1023.4 kB, which becomes 0.999 MB and is shown as "1 MB".
            if (Math.Round(d, decimalPlaces) >= 1000)
            {
                i += 1;
                d /= 1024;
            }

            return string.Format($"{{0:n{decimalPlaces}}} {{1}}", d, _SizeSuffixes[i]);
        }

        /// <summary>
        /// Size suffixes.
        /// </summary>
        private static readonly string[] _SizeSuffixes =
        {
            "B",
            "kB",
            "MB",
            "GB",
            "TB",
            "PB",
            "EB",
            "ZB",
            "YB"
        };

    }
}
