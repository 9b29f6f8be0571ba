// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: a POP3 client, over MailKit's POP3 client.

using System;
using System.Collections.Generic;
using MailKit.Net.Pop3;
using MailKit.Security;

namespace LumiSoft.Net.POP3.Client
{
    /// <summary>
    /// POP3 client (RFC 1939): connect, log in, read and delete messages, disconnect.
    /// </summary>
    public class POP3_Client : IDisposable
    {
        private readonly Pop3Client client = new Pop3Client();

        /// <summary>
        /// Gets the messages of the maildrop, in server order; filled by <see cref="Login"/>.
        /// </summary>
        public IReadOnlyList<POP3_ClientMessage> Messages { get; private set; } = new POP3_ClientMessage[0];

        /// <summary>
        /// Connects to a POP3 server.
        /// </summary>
        /// <param name="host">Host name or address.</param>
        /// <param name="port">Port.</param>
        /// <param name="ssl">Whether to use TLS from the start (as on port 995). The callers connect to this
        /// machine's own server, so its certificate is accepted as it is.</param>
        public void Connect(string host, int port, bool ssl)
        {
            if (ssl)
            {
                this.client.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            }

            this.client.Connect(host, port, ssl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
        }

        /// <summary>
        /// Logs in and reads the list of messages.
        /// </summary>
        /// <param name="userName">User name.</param>
        /// <param name="password">Password.</param>
        public void Login(string userName, string password)
        {
            this.client.Authenticate(userName, password);
            var messages = new POP3_ClientMessage[this.client.Count];
            for (int i = 0; i < messages.Length; i++)
            {
                messages[i] = new POP3_ClientMessage(this.client, i);
            }

            this.Messages = messages;
        }

        /// <summary>
        /// Ends the session with QUIT, which deletes the messages marked for deletion.
        /// </summary>
        public void Disconnect()
        {
            this.client.Disconnect(true);
        }

        /// <summary>
        /// Closes the connection without QUIT if it is still open.
        /// </summary>
        public void Dispose()
        {
            this.client.Dispose();
        }
    }
}
