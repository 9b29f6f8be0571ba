// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: media type names.

namespace LumiSoft.Net.MIME
{
    /// <summary>
    /// Media type names (type/subtype).
    /// </summary>
    public static class MIME_MediaTypes
    {
        /// <summary>
        /// Multipart media types.
        /// </summary>
        public static class Multipart
        {
            /// <summary>
            /// multipart/mixed.
            /// </summary>
            public const string mixed = "multipart/mixed";
        }

        /// <summary>
        /// Text media types.
        /// </summary>
        public static class Text
        {
            /// <summary>
            /// text/plain.
            /// </summary>
            public const string plain = "text/plain";
        }

        /// <summary>
        /// Application media types.
        /// </summary>
        public static class Application
        {
            /// <summary>
            /// application/octet-stream.
            /// </summary>
            public const string octet_stream = "application/octet-stream";
        }
    }
}
