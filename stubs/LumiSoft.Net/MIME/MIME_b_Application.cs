// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: an application (binary) body.

using System.IO;
using MimeKit;

namespace LumiSoft.Net.MIME
{
    /// <summary>
    /// An application body (application/*).
    /// </summary>
    public class MIME_b_Application : MIME_b
    {
        private readonly MimePart part;

        /// <summary>
        /// Initializes an empty body.
        /// </summary>
        /// <param name="mediaType">Media type, e.g. "application/octet-stream".</param>
        public MIME_b_Application(string mediaType)
        {
            this.part = new MimePart("application", mediaType.Substring(mediaType.IndexOf('/') + 1));
        }

        /// <summary>
        /// Sets the data: the stream is read from its current position to its end.
        /// </summary>
        /// <param name="stream">Data to copy.</param>
        /// <param name="transferEncoding">Content transfer encoding, e.g. base64.</param>
        public void SetData(Stream stream, string transferEncoding)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            this.part.Content = new MimeContent(copy);
            this.part.ContentTransferEncoding = MIME_TransferEncodings.ToContentEncoding(transferEncoding);
        }

        /// <inheritdoc />
        internal override MimeEntity ToMimeEntity()
        {
            return this.part;
        }
    }
}
