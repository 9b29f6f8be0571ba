// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: content disposition names.

namespace LumiSoft.Net.MIME
{
    /// <summary>
    /// Content-Disposition names.
    /// </summary>
    public static class MIME_DispositionTypes
    {
        /// <summary>
        /// attachment.
        /// </summary>
        public const string Attachment = "attachment";
    }
}
