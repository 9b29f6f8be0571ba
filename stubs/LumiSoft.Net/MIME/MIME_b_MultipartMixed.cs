// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: a multipart/mixed body.

using System.Collections.Generic;
using MimeKit;

namespace LumiSoft.Net.MIME
{
    /// <summary>
    /// A multipart/mixed body.
    /// </summary>
    public class MIME_b_MultipartMixed : MIME_b
    {
        private readonly MIME_h_ContentType contentType;

        /// <summary>
        /// Initializes an empty multipart body.
        /// </summary>
        /// <param name="contentType">Content type; its boundary is used when set.</param>
        public MIME_b_MultipartMixed(MIME_h_ContentType contentType)
        {
            this.contentType = contentType;
        }

        /// <summary>
        /// Gets the body parts, in order.
        /// </summary>
        public List<MIME_Entity> BodyParts { get; } = new List<MIME_Entity>();

        /// <inheritdoc />
        internal override MimeEntity ToMimeEntity()
        {
            var multipart = new Multipart(this.contentType.MediaType.Substring(this.contentType.MediaType.IndexOf('/') + 1));
            if (!string.IsNullOrEmpty(this.contentType.Param_Boundary))
            {
                multipart.Boundary = this.contentType.Param_Boundary;
            }

            foreach (MIME_Entity part in this.BodyParts)
            {
                multipart.Add(part.ToMimeEntity());
            }

            return multipart;
        }
    }
}
