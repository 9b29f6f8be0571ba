using System.Text;
using FrameworkClasses.Helpers;

namespace FrameworkClasses.Security
{
    /// <summary>
    /// MD5 digests as used by POP3 APOP (RFC 1939).
    /// </summary>
    public static class MD5
    {
        /// <summary>Gets the MD5 digest of a string's UTF-8 bytes.</summary>
        /// <param name="value">The string, for APOP the banner timestamp followed by the password.</param>
        /// <returns>The 32 lower-case hex digits of the digest.</returns>
        public static string CalculateMD5Hash(string value)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                return HashHelper.ToHexString(md5.ComputeHash(Encoding.UTF8.GetBytes(value)));
            }
        }
    }
}
