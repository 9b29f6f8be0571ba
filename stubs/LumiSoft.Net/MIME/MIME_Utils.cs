// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: MIME helpers.

namespace LumiSoft.Net.MIME
{
    /// <summary>
    /// MIME helpers.
    /// </summary>
    public static class MIME_Utils
    {
        /// <summary>
        /// Creates a new unique Message-ID value, with its angle brackets ("&lt;id@host&gt;").
        /// </summary>
        public static string CreateMessageID()
        {
            return "<" + MimeKit.Utils.MimeUtils.GenerateMessageId() + ">";
        }
    }
}
