// Part of the working replacement of the maker's socket-server library: how a handler goes back to its pool.

using AsyncSocketHandlerLib.Handlers;

namespace AsyncSocketHandlerLib.Containers
{
    /// <summary>
    /// Takes back a handler at the end of its session.
    /// </summary>
    internal interface IHandlerPool
    {
        /// <summary>
        /// Puts a handler whose session ended back into the pool.
        /// </summary>
        /// <param name="handler">The handler.</param>
        void Return(SocketHandlerBase handler);
    }
}
