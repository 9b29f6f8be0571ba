// Part of the working replacement of the maker's socket-server library: the thread pool bounds a host configures.

namespace AsyncSocketHandlerLib.Configuration
{
    /// <summary>
    /// The thread pool bounds of a service.
    /// </summary>
    public interface IServiceThreadConfiguration
    {
        /// <summary>
        /// Gets the minimum number of worker threads.
        /// </summary>
        int MinWorkerThreads { get; }

        /// <summary>
        /// Gets the maximum number of worker threads.
        /// </summary>
        int MaxWorkerThreads { get; }

        /// <summary>
        /// Gets the minimum number of I/O completion threads.
        /// </summary>
        int MinIoCompletionPortThreads { get; }

        /// <summary>
        /// Gets the maximum number of I/O completion threads.
        /// </summary>
        int MaxIoCompletionPortThreads { get; }
    }
}
