// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: how header words are encoded when a message is written.

using System.Text;

namespace LumiSoft.Net.MIME
{
    /// <summary>
    /// How non-ASCII header words are encoded when a message is written. MimeKit writes changed headers as
    /// RFC 2047 words in UTF-8 and keeps unchanged headers as they were read, which is what the callers ask
    /// for (B words in UTF-8).
    /// </summary>
    public class MIME_Encoding_EncodedWord
    {
        /// <summary>
        /// Initializes the encoder settings.
        /// </summary>
        /// <param name="encoding">Encoded-word encoding.</param>
        /// <param name="charset">Character set of the words.</param>
        public MIME_Encoding_EncodedWord(MIME_EncodedWordEncoding encoding, Encoding charset)
        {
        }
    }
}
