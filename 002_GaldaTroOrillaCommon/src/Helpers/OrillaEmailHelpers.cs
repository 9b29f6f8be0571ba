using System;
using MimeKit;

namespace GaldaTro.Orilla.Common.Helpers
{
    /// <summary>
    /// Helpers for the message files the server queues.
    /// </summary>
    public static class OrillaEmailHelpers
    {
        /// <summary>
        /// Creates the id that names a queued message's files ("&lt;id&gt;.content.msg" and its
        /// manifest). It holds no dot, because the id is read back as the part of the file name
        /// before the first dot.
        /// </summary>
        public static string CreateNewMessageInstanceId()
        {
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Reads the X-Priority header of a message file (headers only). 1 is the highest and 5
        /// the lowest priority; a missing or unrecognised value gives Normal (3).
        /// </summary>
        /// <param name="messageFilePath">Path of the MIME message file</param>
        public static XMessagePriority GetPriorityFromMessage(string messageFilePath)
        {
            var value = HeaderList.Load(messageFilePath)[HeaderId.XPriority];

            if (!string.IsNullOrWhiteSpace(value))
            {
                var first = value.Trim()[0];

                if (first >= '1' && first <= '5')
                {
                    return (XMessagePriority)(first - '0');
                }
            }

            return XMessagePriority.Normal;
        }
    }
}
