// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the base of MIME bodies.

using MimeKit;

namespace LumiSoft.Net.MIME
{
    /// <summary>
    /// A MIME body, backed by a MimeKit entity.
    /// </summary>
    public abstract class MIME_b
    {
        /// <summary>
        /// Builds the MimeKit entity for this body as it is now.
        /// </summary>
        internal abstract MimeEntity ToMimeEntity();
    }
}
