// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: a text body.

using System.Text;
using MimeKit;

namespace LumiSoft.Net.MIME
{
    /// <summary>
    /// A text body (text/*).
    /// </summary>
    public class MIME_b_Text : MIME_b
    {
        private readonly TextPart part;

        /// <summary>
        /// Initializes an empty text body.
        /// </summary>
        /// <param name="mediaType">Media type, e.g. "text/plain".</param>
        public MIME_b_Text(string mediaType)
        {
            this.part = new TextPart(mediaType.Substring(mediaType.IndexOf('/') + 1));
        }

        /// <summary>
        /// Sets the text.
        /// </summary>
        /// <param name="transferEncoding">Content transfer encoding, e.g. quoted-printable.</param>
        /// <param name="charset">Character set the text is written in.</param>
        /// <param name="text">The text.</param>
        public void SetText(string transferEncoding, Encoding charset, string text)
        {
            this.part.SetText(charset, text);
            this.part.ContentTransferEncoding = MIME_TransferEncodings.ToContentEncoding(transferEncoding);
        }

        /// <inheritdoc />
        internal override MimeEntity ToMimeEntity()
        {
            return this.part;
        }
    }
}
