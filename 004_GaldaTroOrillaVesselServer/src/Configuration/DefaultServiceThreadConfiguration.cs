/*
 * Holds default thread-pool bounds for an IServiceThreadConfiguration consumer: minimum and
 * maximum counts for worker threads and I/O completion port threads, exposed as settable
 * properties.
 */
using AsyncSocketHandlerLib.Configuration;
using FrameworkClasses.Configuration;

namespace GaldaTro.Orilla.Vessel.Server.Configuration
{
  public class DefaultServiceThreadConfiguration : ConfigurationBase, IServiceThreadConfiguration
  {
    public int MinWorkerThreads { get => _minWorkerThreads; set => _minWorkerThreads = value; }

    public int MaxWorkerThreads { get => _maxWorkerThreads; set => _maxWorkerThreads = value; }

    public int MinIoCompletionPortThreads { get => _minIoCompletionPorts; set => _minIoCompletionPorts = value; }

    public int MaxIoCompletionPortThreads { get => _maxIoCompletionPorts; set => _maxIoCompletionPorts = value; }

    /// <summary>
    /// The defaults keep each minimum at or below its maximum: 2 to 32 worker threads and 16 to 32
    /// completion port threads.
    /// </summary>
    private int _minWorkerThreads = 2;
    private int _maxWorkerThreads = 32;
    private int _minIoCompletionPorts = 16;
    private int _maxIoCompletionPorts = 32;
  }
}
