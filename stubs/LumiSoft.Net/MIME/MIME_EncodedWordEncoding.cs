// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the RFC 2047 encoded-word encodings.

namespace LumiSoft.Net.MIME
{
    /// <summary>
    /// RFC 2047 encoded-word encodings.
    /// </summary>
    public enum MIME_EncodedWordEncoding
    {
        /// <summary>
        /// The "B" (base64) encoding.
        /// </summary>
        B,
    }
}
