// Stand-in for a satellite terminal (a device, not rebuilt): a TCP server on 127.0.0.1 that echoes each AT command
// line and answers the commands 008's SatlinkAddvalueOrIntellianSatelliteTerminal sends (firmware, GPS, define,
// query, activate and deactivate the data context) from its own state. AnswerError makes it answer ERROR to the
// data context commands, as a terminal without service does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SatelliteTerminalStandIn
{
    /// <summary>
    /// A satellite terminal stand-in with one data context.
    /// </summary>
    public class TerminalStandIn
    {
        private const string Ok = "\r\nOK\r\n";
        private const string Error = "\r\nERROR\r\n";
        private readonly object _syncRoot = new object();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _listener;
        private string[] _context;

        /// <summary>
        /// The firmware version reported by AT+CGMR.
        /// </summary>
        public string FirmwareVersion { get; set; } = "1.0.0 (stand-in)";

        /// <summary>
        /// The GPS information reported by AT_IGPS?.
        /// </summary>
        public string GpsInformation { get; set; } = "_IGPS: 0.000000,0.000000";

        /// <summary>
        /// The address the network gives the data context on activation.
        /// </summary>
        public string AddressToAssign { get; set; } = "10.0.0.2";

        /// <summary>
        /// Whether the data context commands (AT+CGDCONT, AT+CGACT) are answered with ERROR.
        /// </summary>
        public bool AnswerError { get; set; }

        /// <summary>
        /// The address of the active data context, or null when it is not active.
        /// </summary>
        public string IpAddress { get; private set; }

        /// <summary>
        /// Called with true when the data context is activated and with false when it is deactivated,
        /// to switch what stands for the satellite link.
        /// </summary>
        public Action<bool> LinkSwitched { get; set; }

        /// <summary>
        /// The number of sessions accepted.
        /// </summary>
        public int Sessions { get; private set; }

        /// <summary>
        /// The port listened on.
        /// </summary>
        public int Port { get { return ((IPEndPoint)this._listener.LocalEndpoint).Port; } }

        /// <summary>
        /// Listen on 127.0.0.1.
        /// </summary>
        /// <param name="port">
        /// The port, or 0 for any free port.
        /// </param>
        public void Start(int port)
        {
            this._listener = new TcpListener(IPAddress.Loopback, port);
            this._listener.Start();
            new Thread(this.Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stop listening and close the open sessions.
        /// </summary>
        public void Stop()
        {
            this._listener.Stop();
            lock (this._clients)
            {
                this._clients.ForEach(c => c.Close());
            }
        }

        /// <summary>
        /// Answer one command line.
        /// </summary>
        /// <param name="command">
        /// The command line without its line ending.
        /// </param>
        /// <returns>
        /// The response, in the verbose form CR LF text CR LF.
        /// </returns>
        private string Answer(string command)
        {
            var upper = command.ToUpperInvariant();
            lock (this._syncRoot)
            {
                if (upper == "AT")
                {
                    return Ok;
                }

                if (upper == "AT+CGMR")
                {
                    return "\r\n" + this.FirmwareVersion + "\r\n" + Ok;
                }

                if (upper == "AT_IGPS?")
                {
                    return "\r\n" + this.GpsInformation + "\r\n" + Ok;
                }

                if (this.AnswerError)
                {
                    return Error;
                }

                if (upper == "AT+CGDCONT?")
                {
                    if (this._context == null)
                    {
                        return Ok;
                    }

                    // The address field shows the assigned address while active, a blank otherwise.
                    var fields = (string[])this._context.Clone();
                    fields[3] = this.IpAddress == null ? " " : "\"" + this.IpAddress + "\"";
                    return "\r\n+CGDCONT: " + string.Join(",", fields) + "\r\n" + Ok;
                }

                if (upper.StartsWith("AT+CGDCONT="))
                {
                    // cid, PDP type, APN, address, compression flags, then optional user name and password.
                    var fields = command.Substring("AT+CGDCONT=".Length).Split(',');
                    if (fields.Length < 4)
                    {
                        return Error;
                    }

                    this._context = fields;
                    return Ok;
                }

                if (upper.StartsWith("AT+CGACT="))
                {
                    var fields = command.Substring("AT+CGACT=".Length).Split(',');
                    if (this._context == null || fields.Length != 2 || fields[1].Trim() != this._context[0].Trim())
                    {
                        return Error;
                    }

                    this.IpAddress = fields[0].Trim() == "1" ? this.AddressToAssign : null;
                    this.LinkSwitched?.Invoke(this.IpAddress != null);
                    return Ok;
                }

                return Error;
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = this._listener.AcceptTcpClient();
                    lock (this._clients)
                    {
                        this._clients.Add(client);
                        this.Sessions++;
                    }

                    new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            var line = new StringBuilder();
            var buffer = new byte[1024];
            try
            {
                var stream = client.GetStream();
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        char c = (char)buffer[i];
                        if (c != '\r' && c != '\n')
                        {
                            line.Append(c);
                            continue;
                        }

                        if (line.Length == 0)
                        {
                            continue;
                        }

                        // Echo the command, then answer it.
                        var command = line.ToString();
                        line.Clear();
                        var reply = Encoding.ASCII.GetBytes(command + this.Answer(command.Trim()));
                        stream.Write(reply, 0, reply.Length);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                // The session was closed.
            }
            finally
            {
                client.Close();
                lock (this._clients)
                {
                    this._clients.Remove(client);
                }
            }
        }
    }
}
