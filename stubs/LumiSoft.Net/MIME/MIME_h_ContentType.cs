// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: a Content-Type header value.

namespace LumiSoft.Net.MIME
{
    /// <summary>
    /// A Content-Type header value.
    /// </summary>
    public class MIME_h_ContentType
    {
        /// <summary>
        /// Initializes the value.
        /// </summary>
        /// <param name="mediaType">Media type, e.g. "multipart/mixed".</param>
        public MIME_h_ContentType(string mediaType)
        {
            this.MediaType = mediaType;
        }

        /// <summary>
        /// Gets the media type.
        /// </summary>
        internal string MediaType { get; }

        /// <summary>
        /// Gets or sets the boundary parameter.
        /// </summary>
        public string Param_Boundary { get; set; }
    }
}
