// Replacement of the members of the third-party (PowerTCP) telnet client that 008 calls: a telnet session over a
// TCP socket that refuses every telnet option the server offers and hands on the remaining text.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Dart.Telnet
{
    /// <summary>
    /// A telnet client session over TCP.
    /// </summary>
    public class Telnet : IDisposable
    {
        private const byte Iac = 255, Dont = 254, Do = 253, Wont = 252, Will = 251, Sb = 250, Se = 240;
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private TcpClient _client;
        private int _commandState;
        private byte _verb;

        /// <summary>
        /// Raised when reading from the session fails.
        /// </summary>
        public event EventHandler<ErrorEventArgs> Error;

        /// <summary>
        /// Raised when the session connects or closes.
        /// </summary>
        public event EventHandler StateChanged;

        /// <summary>
        /// The options applied to the socket on connect.
        /// </summary>
        public SocketOption SocketOption { get; } = new SocketOption();

        /// <summary>
        /// The session state.
        /// </summary>
        public ConnectionState State { get; private set; }

        /// <summary>
        /// The stream of the connected socket, or null when disconnected.
        /// </summary>
        public NetworkStream NetworkStream { get; private set; }

        /// <summary>
        /// Connect to the end point of the session.
        /// </summary>
        /// <param name="session">
        /// The session to open.
        /// </param>
        public void Connect(TcpSession session)
        {
            var client = new TcpClient { ReceiveTimeout = this.SocketOption.ReceiveTimeout };
            client.Connect(session.RemoteEndPoint.HostNameOrAddress, session.RemoteEndPoint.Port);
            this._client = client;
            this._commandState = 0;
            this.NetworkStream = client.GetStream();
            this.SetState(ConnectionState.Connected);
        }

        /// <summary>
        /// Read the available data (blocking up to the receive time-out when there is none). Telnet commands are
        /// removed; option requests are refused.
        /// </summary>
        /// <param name="buffer">
        /// The buffer to receive into; its length is the most that is read.
        /// </param>
        /// <returns>
        /// The text received.
        /// </returns>
        public string Read(byte[] buffer)
        {
            int count;
            try
            {
                count = this.NetworkStream.Read(buffer, 0, buffer.Length);
            }
            catch (IOException ex)
            {
                this.Error?.Invoke(this, new ErrorEventArgs(ex));
                throw;
            }

            if (count == 0)
            {
                this.Close();
            }

            var text = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                byte b = buffer[i];
                switch (this._commandState)
                {
                    case 0: // data
                        if (b == Iac) this._commandState = 1;
                        else text.Append((char)b);
                        break;
                    case 1: // after IAC
                        this._verb = b;
                        this._commandState = b >= Will && b <= Dont ? 2 : b == Sb ? 3 : 0;
                        if (b == Iac) text.Append((char)b);
                        break;
                    case 2: // option of WILL/WONT/DO/DONT
                        if (this._verb == Do || this._verb == Will)
                            this.NetworkStream.Write(new[] { Iac, this._verb == Do ? Wont : Dont, b }, 0, 3);
                        this._commandState = 0;
                        break;
                    default: // sub-negotiation until IAC SE
                        this._commandState = this._commandState == 4 ? (b == Se ? 0 : 3) : (b == Iac ? 4 : 3);
                        break;
                }
            }

            return text.ToString();
        }

        /// <summary>
        /// Write text to the session.
        /// </summary>
        /// <param name="text">
        /// The text to write.
        /// </param>
        public void Write(string text)
        {
            var bytes = Latin1.GetBytes(text.Replace("\xFF", "\xFF\xFF"));
            this.NetworkStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Close the session.
        /// </summary>
        public void Close()
        {
            if (this._client == null)
            {
                return;
            }

            this._client.Close();
            this._client = null;
            this.NetworkStream = null;
            this.SetState(ConnectionState.Disconnected);
        }

        /// <summary>
        /// Close the session and release the socket.
        /// </summary>
        public void Dispose()
        {
            this.Close();
        }

        private void SetState(ConnectionState state)
        {
            this.State = state;
            this.StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
