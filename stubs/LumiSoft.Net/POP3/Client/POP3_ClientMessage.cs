// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: one message on a POP3 server, over MailKit's POP3 client.

using System.IO;
using MailKit.Net.Pop3;

namespace LumiSoft.Net.POP3.Client
{
    /// <summary>
    /// One message in the maildrop of a <see cref="POP3_Client"/>.
    /// </summary>
    public class POP3_ClientMessage
    {
        private readonly Pop3Client client;
        private readonly int index;

        internal POP3_ClientMessage(Pop3Client client, int index)
        {
            this.client = client;
            this.index = index;
        }

        /// <summary>
        /// Writes the message's header block (TOP n 0) to the stream.
        /// </summary>
        public void HeaderToStream(Stream stream)
        {
            using (Stream header = this.client.GetStream(this.index, true))
            {
                header.CopyTo(stream);
            }
        }

        /// <summary>
        /// Writes the whole message (RETR) to the stream.
        /// </summary>
        public void MessageToStream(Stream stream)
        {
            using (Stream message = this.client.GetStream(this.index))
            {
                message.CopyTo(stream);
            }
        }

        /// <summary>
        /// Marks the message for deletion (DELE); the server deletes it when the client disconnects (QUIT).
        /// </summary>
        public void MarkForDeletion()
        {
            this.client.DeleteMessage(this.index);
        }
    }
}
