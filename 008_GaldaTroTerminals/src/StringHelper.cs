using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace GaldaTro.Terminals
{
    public static class StringHelper
    {
        /// <summary>
        /// Get a string with the ascii codes of the characters.
        /// </summary>
        /// <param name="s">
        /// The string with characters.
        /// </param>
        /// <returns>
        /// The string with the ascii codes.
        /// </returns>
        public static string GetCharRepresentation(string s)
        {
            // Writes each UTF-16 code unit as a decimal number, so "OK\r\n" becomes "79 75 13 10".
            // This is used to make control characters visible in debug logs.
            return string.Join(" ", s.Select(c => ((int)c).ToString()));
        }

        /// <summary>
        /// Normalize the end of line in the specified string.
        /// </summary>
        /// <param name="s">
        /// The string with end of lines.
        /// </param>
        /// <returns>
        /// The string with normalized end of lines.
        /// </returns>
        public static string NormalizeLineEndings(string s)
        {
            // The pairs are listed before the single characters, so "\r\n" and "\n\r" each become
            // one newline rather than two.
            return Regex.Replace(s, @"\r\n|\n\r|\n|\r", Environment.NewLine);
        }

        /// <summary>
        /// Escape some character that can break the standard format method.
        /// </summary>
        /// <param name="s">
        /// The string with character to escape.
        /// </param>
        /// <returns>
        /// A string with some formatting character escaped.
        /// </returns>
        public static string EscapeSpecialFormatCharacters(string s)
        {
            // Doubling braces lets device text be passed as a format string without string.Format
            // throwing on stray { or }.
            return s.Replace("{", "{{").Replace("}", "}}");
        }
    }
}
