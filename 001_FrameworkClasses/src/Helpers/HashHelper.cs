using System.Security.Cryptography;
using System.Text;

namespace FrameworkClasses.Helpers
{
    /// <summary>
    /// SHA-256 hashes of strings.
    /// </summary>
    public static class HashHelper
    {
        /// <summary>Gets the SHA-256 hash of a string.</summary>
        /// <param name="value">The string to hash.</param>
        /// <param name="encoding">The encoding of the string's bytes; null means UTF-8.</param>
        /// <returns>The 32 hash bytes.</returns>
        public static byte[] GetSha256BytesOfString(string value, Encoding encoding)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return sha256.ComputeHash((encoding ?? Encoding.UTF8).GetBytes(value));
            }
        }

        /// <summary>Gets the SHA-256 hash of a string as hex text.</summary>
        /// <param name="value">The string to hash.</param>
        /// <param name="encoding">The encoding of the string's bytes; null means UTF-8.</param>
        /// <returns>The 64 lower-case hex digits of the hash.</returns>
        public static string GetSha256HexStringOfString(string value, Encoding encoding)
        {
            return ToHexString(GetSha256BytesOfString(value, encoding));
        }

        /// <summary>Turns bytes into lower-case hex text.</summary>
        /// <param name="bytes">The bytes.</param>
        /// <returns>Two hex digits per byte.</returns>
        internal static string ToHexString(byte[] bytes)
        {
            StringBuilder result = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                result.Append(b.ToString("x2"));
            return result.ToString();
        }
    }
}
