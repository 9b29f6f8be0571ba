// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: a MIME entity (headers plus body) inside a multipart body.

using MimeKit;

namespace LumiSoft.Net.MIME
{
    /// <summary>
    /// A MIME entity of a multipart body: its body and Content-Disposition.
    /// </summary>
    public class MIME_Entity
    {
        /// <summary>
        /// Gets or sets the body.
        /// </summary>
        public MIME_b Body { get; set; }

        /// <summary>
        /// Gets or sets the Content-Disposition; null for none.
        /// </summary>
        public MIME_h_ContentDisposition ContentDisposition { get; set; }

        /// <summary>
        /// Builds the MimeKit entity for this entity as it is now.
        /// </summary>
        internal MimeEntity ToMimeEntity()
        {
            MimeEntity entity = this.Body.ToMimeEntity();
            if (this.ContentDisposition != null)
            {
                entity.ContentDisposition = new ContentDisposition(this.ContentDisposition.DispositionType)
                {
                    FileName = this.ContentDisposition.Param_FileName,
                };
            }

            return entity;
        }
    }
}
