// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: digest helpers shared by the SASL mechanisms.

using System.Security.Cryptography;
using System.Text;

namespace LumiSoft.Net.AUTH
{
    /// <summary>
    /// Digest helpers shared by the SASL mechanisms.
    /// </summary>
    internal static class AUTH_Utils
    {
        /// <summary>
        /// Lower-case hexadecimal form of the bytes.
        /// </summary>
        internal static string ToHex(byte[] data)
        {
            var sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
            {
                sb.Append(b.ToString("x2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// MD5 of the bytes.
        /// </summary>
        internal static byte[] Md5(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }

        /// <summary>
        /// Lower-case hexadecimal MD5 of the UTF-8 text.
        /// </summary>
        internal static string Md5Hex(string text)
        {
            return ToHex(Md5(Encoding.UTF8.GetBytes(text)));
        }
    }
}
