// Part of the working replacement of the maker's socket-server library: a handler for plain HTTP/1.x requests.

using AsyncSocketHandlerLib.Logging;
using FrameworkClasses.Configuration;
using FrameworkClasses.MemoryManagement;
using Ninject;

namespace AsyncSocketHandlerLib.Handlers
{
    /// <summary>
    /// The plain HTTP request handler the hosts bind; it subscribes no steps of its own.
    /// </summary>
    public class HttpRequestSocketHandler : SocketHandlerBase
    {
        /// <summary>
        /// Create the handler.
        /// </summary>
        /// <param name="kernel">The kernel the buffers come from.</param>
        /// <param name="memoryConfiguration">The buffer sizes.</param>
        /// <param name="memoryManager">The memory manager.</param>
        /// <param name="serviceName">The name of the service.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="pool">The pool the handler belongs to, or null.</param>
        [Inject]
        public HttpRequestSocketHandler(IKernel kernel, IMemoryManagerConfiguration memoryConfiguration, IServiceMemoryManager memoryManager, string serviceName, IServiceLogger logger, object pool = null)
            : base(kernel, memoryConfiguration, memoryManager, serviceName, logger, pool)
        {
        }
    }
}
