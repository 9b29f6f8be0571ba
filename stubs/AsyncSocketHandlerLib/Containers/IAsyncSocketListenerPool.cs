// Part of the working replacement of the maker's socket-server library: the listening sockets of a service.

using System;
using System.Net;
using System.Net.Sockets;

namespace AsyncSocketHandlerLib.Containers
{
    /// <summary>
    /// The listening sockets of a service and the threads that accept on them.
    /// </summary>
    public interface IAsyncSocketListenerPool
    {
        /// <summary>
        /// Binds a local end point and starts accepting on it.
        /// </summary>
        /// <param name="localEndPoint">The address and port to bind.</param>
        /// <param name="backLog">The length of the queue of pending connections.</param>
        /// <param name="accepted">Called with each accepted socket, on the accepting thread.</param>
        void Listen(IPEndPoint localEndPoint, int backLog, Action<Socket> accepted);

        /// <summary>
        /// Closes all listening sockets.
        /// </summary>
        void Stop();
    }
}
