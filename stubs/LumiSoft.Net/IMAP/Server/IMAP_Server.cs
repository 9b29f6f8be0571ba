// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the IMAP server (listeners and sessions).

using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using LumiSoft.Net.Log;
using LumiSoft.Net.TCP;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// IMAP4rev1 server: listens on <see cref="Bindings"/> and runs one <see cref="IMAP_Session"/> per
    /// connection on its own thread. The host handles the session's events (see <see cref="SessionCreated"/>).
    /// </summary>
    public class IMAP_Server : IDisposable
    {
        private readonly List<TcpListener> listeners = new List<TcpListener>();
        private readonly List<IMAP_Session> sessions = new List<IMAP_Session>();
        private bool running;

        /// <summary>
        /// Raised for an error outside any command (accepting a connection, a session that failed).
        /// </summary>
        public event EventHandler<Error_EventArgs> Error;

        /// <summary>
        /// Raised for each accepted connection, before the session sends its greeting; the handler wires the
        /// session's events and authentication mechanisms.
        /// </summary>
        public event EventHandler<TCP_ServerSessionEventArgs<IMAP_Session>> SessionCreated;

        /// <summary>
        /// Gets or sets the endpoints to listen on.
        /// </summary>
        public IPBindInfo[] Bindings { get; set; } = new IPBindInfo[0];

        /// <summary>
        /// Gets or sets the protocol logger; null for none.
        /// </summary>
        public Logger Logger { get; set; }

        /// <summary>
        /// Starts listening on every binding.
        /// </summary>
        public void Start()
        {
            lock (this.sessions)
            {
                if (this.running)
                {
                    return;
                }

                this.running = true;
                foreach (IPBindInfo binding in this.Bindings)
                {
                    var listener = new TcpListener(binding.IP, binding.Port);
                    listener.Start();
                    this.listeners.Add(listener);
                    new Thread(() => this.Accept(listener)) { IsBackground = true, Name = "IMAP listener " + binding.Port }.Start();
                }
            }
        }

        /// <summary>
        /// Stops listening and ends every session.
        /// </summary>
        public void Stop()
        {
            IMAP_Session[] current;
            lock (this.sessions)
            {
                if (!this.running)
                {
                    return;
                }

                this.running = false;
                foreach (TcpListener listener in this.listeners)
                {
                    listener.Stop();
                }

                this.listeners.Clear();
                current = this.sessions.ToArray();
            }

            foreach (IMAP_Session session in current)
            {
                session.Disconnect();
            }

            foreach (IMAP_Session session in current)
            {
                session.Join(5000);
            }
        }

        /// <summary>
        /// Stops the server.
        /// </summary>
        public void Dispose()
        {
            this.Stop();
        }

        /// <summary>
        /// Reports an error through <see cref="Error"/>.
        /// </summary>
        internal void OnError(Exception exception, string text)
        {
            this.Error?.Invoke(this, new Error_EventArgs(exception, text));
        }

        /// <summary>
        /// Forgets an ended session.
        /// </summary>
        internal void OnSessionEnded(IMAP_Session session)
        {
            lock (this.sessions)
            {
                this.sessions.Remove(session);
            }
        }

        private void Accept(TcpListener listener)
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = listener.AcceptSocket();
                }
                catch (Exception x)
                {
                    lock (this.sessions)
                    {
                        if (!this.running || !this.listeners.Contains(listener))
                        {
                            return;
                        }
                    }

                    this.OnError(x, "Accepting an IMAP connection failed.");
                    continue;
                }

                IMAP_Session session = null;
                try
                {
                    session = new IMAP_Session(this, socket);
                    lock (this.sessions)
                    {
                        if (!this.running)
                        {
                            socket.Close();
                            return;
                        }

                        this.sessions.Add(session);
                    }

                    this.SessionCreated?.Invoke(this, new TCP_ServerSessionEventArgs<IMAP_Session>(session));
                    session.Start();
                }
                catch (Exception x)
                {
                    socket.Close();
                    if (session != null)
                    {
                        this.OnSessionEnded(session);
                    }

                    this.OnError(x, "Starting an IMAP session failed.");
                }
            }
        }
    }
}
