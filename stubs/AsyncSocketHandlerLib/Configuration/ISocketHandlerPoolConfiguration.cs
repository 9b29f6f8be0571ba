// Part of the working replacement of the maker's socket-server library: the size of a handler pool.

namespace AsyncSocketHandlerLib.Configuration
{
    /// <summary>
    /// The configuration of a socket handler pool.
    /// </summary>
    public interface ISocketHandlerPoolConfiguration
    {
        /// <summary>
        /// Gets the largest number of handlers, and so of connections, the pool serves at a time.
        /// </summary>
        int MaxConnections { get; }
    }
}
