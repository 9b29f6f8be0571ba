// Part of the working replacement of the maker's socket-server library: the listening sockets of a service.

using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AsyncSocketHandlerLib.Logging;
using Ninject;

namespace AsyncSocketHandlerLib.Containers
{
    /// <summary>
    /// Holds the listening sockets of a service; each has a background thread that accepts
    /// connections and hands them on.
    /// </summary>
    public class AsyncSocketListenerPool : IAsyncSocketListenerPool
    {
        private readonly object _lock = new object();
        private readonly List<Socket> _listeners = new List<Socket>();
        private readonly string _serviceName;
        private readonly IServiceLogger _logger;

        /// <summary>
        /// Create the pool.
        /// </summary>
        /// <param name="serviceName">The name of the service, shown in the log and in thread names.</param>
        /// <param name="logger">The logger.</param>
        [Inject]
        public AsyncSocketListenerPool(string serviceName, IServiceLogger logger)
        {
            this._serviceName = serviceName;
            this._logger = logger;
        }

        /// <summary>
        /// Binds a local end point and starts accepting on it.
        /// </summary>
        /// <param name="localEndPoint">The address and port to bind.</param>
        /// <param name="backLog">The length of the queue of pending connections.</param>
        /// <param name="accepted">Called with each accepted socket, on the accepting thread.</param>
        public void Listen(IPEndPoint localEndPoint, int backLog, Action<Socket> accepted)
        {
            var listener = new Socket(localEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    // lets a restarted listener bind while old connections of the port linger in TIME_WAIT
                    listener.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                }

                listener.Bind(localEndPoint);
                listener.Listen(backLog);
            }
            catch
            {
                listener.Close();
                throw;
            }

            lock (this._lock)
            {
                this._listeners.Add(listener);
            }

            this._logger.LogSocketFlowMessage(null, $"{this._serviceName}: listening on {localEndPoint}");
            new Thread(() => this.AcceptLoop(listener, accepted)) { IsBackground = true, Name = $"{this._serviceName} accept {localEndPoint}" }.Start();
        }

        /// <summary>
        /// Closes all listening sockets.
        /// </summary>
        public void Stop()
        {
            List<Socket> listeners;
            lock (this._lock)
            {
                listeners = new List<Socket>(this._listeners);
                this._listeners.Clear();
            }

            foreach (var listener in listeners)
            {
                this._logger.LogSocketFlowMessage(null, $"{this._serviceName}: closing {listener.LocalEndPoint}");
                listener.Close();
            }
        }

        private void AcceptLoop(Socket listener, Action<Socket> accepted)
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = listener.Accept();
                }
                catch (Exception ex)
                {
                    lock (this._lock)
                    {
                        if (!this._listeners.Contains(listener))
                        {
                            return;
                        }
                    }

                    this._logger.LogException(ex, $"{this._serviceName}: accepting a connection failed");
                    Thread.Sleep(100);
                    continue;
                }

                try
                {
                    accepted(socket);
                }
                catch (Exception ex)
                {
                    this._logger.LogException(ex, $"{this._serviceName}: handing on an accepted connection failed");
                    socket.Close();
                }
            }
        }
    }
}
