// Part of the working replacement of the maker's socket-server library: the pool of handlers of a service.

using System.Collections.Generic;
using AsyncSocketHandlerLib.Configuration;
using AsyncSocketHandlerLib.Handlers;
using AsyncSocketHandlerLib.Logging;
using Ninject;
using Ninject.Parameters;

namespace AsyncSocketHandlerLib.Containers
{
    /// <summary>
    /// Hands out handlers of type <typeparamref name="T"/>, at most MaxConnections at a time.
    /// Handlers are created through the kernel when none is free, with the constructor arguments
    /// "serviceName" (the pool's service name) and "pool" (the pool itself), so a handler type
    /// needs no binding of its own; a handler goes back to the pool when its session ends.
    /// </summary>
    /// <typeparam name="T">The handler type.</typeparam>
    public class AsyncSocketHandlerPool<T> : IAsyncSocketHandlerPool, IHandlerPool where T : SocketHandlerBase
    {
        private readonly object _lock = new object();
        private readonly Stack<SocketHandlerBase> _free = new Stack<SocketHandlerBase>();
        private readonly HashSet<SocketHandlerBase> _busy = new HashSet<SocketHandlerBase>();
        private readonly string _serviceName;
        private readonly IKernel _kernel;
        private readonly ISocketHandlerPoolConfiguration _configuration;
        private readonly IServiceLogger _logger;
        private int _creating;
        private bool _started;

        /// <summary>
        /// Create the pool.
        /// </summary>
        /// <param name="serviceName">The name of the service; handed to every handler.</param>
        /// <param name="kernel">The kernel that creates the handlers.</param>
        /// <param name="configuration">The pool size.</param>
        /// <param name="logger">The logger.</param>
        [Inject]
        public AsyncSocketHandlerPool(string serviceName, IKernel kernel, ISocketHandlerPoolConfiguration configuration, IServiceLogger logger)
        {
            this._serviceName = serviceName;
            this._kernel = kernel;
            this._configuration = configuration;
            this._logger = logger;
        }

        /// <summary>
        /// Starts handing out handlers.
        /// </summary>
        public void Start()
        {
            lock (this._lock)
            {
                this._started = true;
            }
        }

        /// <summary>
        /// Stops handing out handlers and ends the running sessions.
        /// </summary>
        public void Stop()
        {
            List<SocketHandlerBase> busy;
            lock (this._lock)
            {
                this._started = false;
                busy = new List<SocketHandlerBase>(this._busy);
            }

            foreach (var handler in busy)
            {
                handler.AbortSession();
            }
        }

        /// <summary>
        /// Takes a free handler, creating one while fewer than MaxConnections exist.
        /// </summary>
        /// <param name="handler">The handler, or null when the pool is stopped or all its handlers are busy.</param>
        /// <returns>Whether a handler was taken.</returns>
        public bool Pop(out SocketHandlerBase handler)
        {
            lock (this._lock)
            {
                handler = null;
                if (!this._started)
                {
                    return false;
                }

                if (this._free.Count > 0)
                {
                    handler = this._free.Pop();
                    this._busy.Add(handler);
                    return true;
                }

                if (this._busy.Count + this._creating >= this._configuration.MaxConnections)
                {
                    this._logger.LogSocketFlowMessage(null, $"{this._serviceName}: all {this._configuration.MaxConnections} handlers are busy");
                    return false;
                }

                this._creating++;
            }

            try
            {
                handler = this._kernel.Get<T>(new ConstructorArgument("serviceName", this._serviceName), new ConstructorArgument("pool", this));
            }
            finally
            {
                lock (this._lock)
                {
                    this._creating--;
                    if (handler != null)
                    {
                        this._busy.Add(handler);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Puts a handler whose session ended back into the pool.
        /// </summary>
        /// <param name="handler">The handler.</param>
        void IHandlerPool.Return(SocketHandlerBase handler)
        {
            lock (this._lock)
            {
                if (this._busy.Remove(handler))
                {
                    this._free.Push(handler);
                }
            }
        }
    }
}
