// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: content transfer encoding names.

namespace LumiSoft.Net.MIME
{
    /// <summary>
    /// Content-Transfer-Encoding names.
    /// </summary>
    public static class MIME_TransferEncodings
    {
        /// <summary>
        /// quoted-printable.
        /// </summary>
        public const string QuotedPrintable = "quoted-printable";

        /// <summary>
        /// base64.
        /// </summary>
        public const string Base64 = "base64";

        /// <summary>
        /// The MimeKit encoding for a transfer encoding name.
        /// </summary>
        internal static MimeKit.ContentEncoding ToContentEncoding(string transferEncoding)
        {
            MimeKit.Utils.MimeUtils.TryParse(transferEncoding, out MimeKit.ContentEncoding encoding);
            return encoding;
        }
    }
}
