using System.Linq;
using System.Text;

namespace FrameworkClasses.Helpers
{
    /// <summary>
    /// Turns text such as e-mail addresses into names that are valid file and folder names.
    /// </summary>
    public static class SecurityHelper
    {
        /// <summary>The characters not allowed in a file name (the Windows set, so the result is the same on every system).</summary>
        private static readonly char[] _InvalidFileNameCharacters = "\"<>|:*?\\/".ToCharArray();

        /// <summary>Makes a file name of the given text.</summary>
        /// <param name="fileName">The text, e.g. an e-mail address.</param>
        /// <param name="replaceInvalidCharacters">True to replace each character not allowed in a file name by "_", false to drop it.</param>
        /// <returns>The file name; letters, digits, "@", "." and the like stay as they are.</returns>
        public static string SanitizeFileName(string fileName, bool replaceInvalidCharacters)
        {
            StringBuilder result = new StringBuilder(fileName.Length);
            foreach (char c in fileName)
            {
                if (c >= ' ' && !_InvalidFileNameCharacters.Contains(c))
                    result.Append(c);
                else if (replaceInvalidCharacters)
                    result.Append('_');
            }

            return result.ToString();
        }
    }
}
