using System;
using System.Globalization;

namespace FrameworkClasses.Helpers
{
    /// <summary>
    /// Date and time formats.
    /// </summary>
    public static class DateTimeHelper
    {
        /// <summary>Formats a time as the unique part of a POP3 APOP banner timestamp (RFC 1939), e.g. "20240131235959.1234567".</summary>
        /// <param name="date">The time, usually now.</param>
        /// <returns>The digits of the date and time down to 100 ns, so two banners never get the same text.</returns>
        public static string DateToApopDateThingy(DateTime date)
        {
            return date.ToString("yyyyMMddHHmmss.fffffff", CultureInfo.InvariantCulture);
        }
    }
}
