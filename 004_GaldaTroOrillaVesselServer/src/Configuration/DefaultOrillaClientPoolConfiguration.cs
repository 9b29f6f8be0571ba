using AsyncSocketHandlerLib.Configuration;
using FrameworkClasses.Configuration;

namespace GaldaTro.Orilla.Vessel.Server.Configuration
{
  /// <summary>
  /// Pool size of the outbound shore client handlers: one shore session at a time. While it is
  /// in use the pool hands out no handler and the mail processor retries later.
  /// </summary>
  public class DefaultOrillaClientPoolConfiguration : ConfigurationBase, ISocketHandlerPoolConfiguration
  {
    /// <summary>
    /// The number of shore client handlers the pool holds.
    /// </summary>
    public int MaxConnections => 1;
  }
}
