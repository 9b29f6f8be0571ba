// Part of the working replacement of the maker's socket-server library: the listener of a service.

using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AsyncSocketHandlerLib.Arguments;
using AsyncSocketHandlerLib.Configuration;
using AsyncSocketHandlerLib.Containers;
using AsyncSocketHandlerLib.Handlers;
using AsyncSocketHandlerLib.Logging;
using FrameworkClasses.Configuration;
using Ninject;

namespace AsyncSocketHandlerLib.Listener
{
    /// <summary>
    /// Binds every port of <see cref="ISocketListenerConfiguration.ListeningPorts"/> on all
    /// interfaces (or on the addresses of the configured end point name), binds again when the
    /// configuration changes, and runs each accepted connection on its own thread with a handler
    /// of type <typeparamref name="T"/> from the handler pool. Connections beyond the pool size are
    /// closed at once.
    /// </summary>
    /// <typeparam name="T">The handler type.</typeparam>
    public class SocketHandlerListener<T> : ISocketHandlerListener where T : SocketHandlerBase
    {
        private readonly object _lock = new object();
        private readonly string _serviceName;
        private readonly IAsyncSocketHandlerPool _handlerPool;
        private readonly IAsyncSocketListenerPool _listenerPool;
        private readonly ISocketListenerConfiguration _configuration;
        private readonly IServiceLogger _logger;
        private bool _started;
        private string _boundEndPoints;

        /// <summary>
        /// Create the listener.
        /// </summary>
        /// <param name="serviceName">The name of the service.</param>
        /// <param name="handlerPool">The pool the handlers come from.</param>
        /// <param name="listenerPool">The pool that holds the listening sockets.</param>
        /// <param name="configuration">The ports and back log.</param>
        /// <param name="logger">The logger.</param>
        [Inject]
        public SocketHandlerListener(string serviceName, IAsyncSocketHandlerPool handlerPool, IAsyncSocketListenerPool listenerPool, ISocketListenerConfiguration configuration, IServiceLogger logger)
        {
            this._serviceName = serviceName;
            this._handlerPool = handlerPool;
            this._listenerPool = listenerPool;
            this._configuration = configuration;
            this._logger = logger;
            this._configuration.OnPropertyChanged += this.Configuration_OnPropertyChanged;
        }

        /// <summary>
        /// Raised when a port cannot be bound.
        /// </summary>
        public event EventHandler<OnHandleExceptionEventArgs> OnException;

        /// <summary>
        /// Starts the handler pool and binds the configured ports; does nothing when already started.
        /// </summary>
        public void Start()
        {
            lock (this._lock)
            {
                if (this._started)
                {
                    return;
                }

                this._started = true;
                this._handlerPool.Start();
                this.Bind();
            }
        }

        /// <summary>
        /// Closes the listening sockets and stops the handler pool, which ends the running sessions.
        /// </summary>
        public void Stop()
        {
            lock (this._lock)
            {
                if (!this._started)
                {
                    return;
                }

                this._started = false;
                this._boundEndPoints = null;
                this._listenerPool.Stop();
                this._handlerPool.Stop();
            }
        }

        private void Configuration_OnPropertyChanged(object sender, OnPropertyChangedEventArgs e)
        {
            lock (this._lock)
            {
                if (this._started)
                {
                    this.Bind();
                }
            }
        }

        /// <summary>
        /// Binds the configured end points, unless they are the ones already bound.
        /// </summary>
        private void Bind()
        {
            IPEndPoint[] endPoints;
            try
            {
                var addresses = this._configuration.UseNamedEndpoint
                    ? Dns.GetHostAddresses(this._configuration.EndPointName).Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray()
                    : new[] { IPAddress.Any };
                endPoints = (this._configuration.ListeningPorts ?? new int[0]).Distinct()
                    .SelectMany(port => addresses.Select(address => new IPEndPoint(address, port))).ToArray();
            }
            catch (Exception ex)
            {
                this.ReportBindFailure(ex);
                return;
            }

            var key = this._configuration.MaxBackLog + "|" + string.Join(",", endPoints.Select(p => p.ToString()));
            if (key == this._boundEndPoints)
            {
                return;
            }

            this._boundEndPoints = key;
            this._listenerPool.Stop();
            foreach (var endPoint in endPoints)
            {
                try
                {
                    this._listenerPool.Listen(endPoint, this._configuration.MaxBackLog, this.Accepted);
                }
                catch (Exception ex)
                {
                    // bind again on the next configuration change
                    this._boundEndPoints = null;
                    this.ReportBindFailure(ex);
                }
            }
        }

        private void ReportBindFailure(Exception exception)
        {
            this._logger.LogException(exception, $"{this._serviceName}: could not listen on the configured ports");
            this.OnException?.Invoke(this, new OnHandleExceptionEventArgs(exception));
        }

        private void Accepted(Socket socket)
        {
            if (!this._handlerPool.Pop(out var handler) || handler == null)
            {
                this._logger.LogSocketFlowMessage(null, $"{this._serviceName}: no free handler, closing the connection from {socket.RemoteEndPoint}");
                socket.Close();
                return;
            }

            new Thread(() => handler.StartHandlingSocket(socket)) { IsBackground = true, Name = $"{this._serviceName} session" }.Start();
        }
    }
}
