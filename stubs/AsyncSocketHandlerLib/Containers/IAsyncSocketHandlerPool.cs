// Part of the working replacement of the maker's socket-server library: the pool of handlers of a service.

using AsyncSocketHandlerLib.Handlers;

namespace AsyncSocketHandlerLib.Containers
{
    /// <summary>
    /// A pool of socket handlers; each handler serves one connection at a time.
    /// </summary>
    public interface IAsyncSocketHandlerPool
    {
        /// <summary>
        /// Starts handing out handlers.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops handing out handlers and ends the running sessions.
        /// </summary>
        void Stop();

        /// <summary>
        /// Takes a free handler; it comes back to the pool by itself when its session ends.
        /// </summary>
        /// <param name="handler">The handler, or null when the pool is stopped or all its handlers are busy.</param>
        /// <returns>Whether a handler was taken.</returns>
        bool Pop(out SocketHandlerBase handler);
    }
}
