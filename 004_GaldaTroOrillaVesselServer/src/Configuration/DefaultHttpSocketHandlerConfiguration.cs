using AsyncSocketHandlerLib.Configuration;
using FrameworkClasses.Configuration;

namespace GaldaTro.Orilla.Vessel.Server.Configuration
{
  /// <summary>
  /// Configuration of the HTTP socket handlers; the defaults of the socket library apply, so it
  /// holds no settings of its own.
  /// </summary>
  public class DefaultHttpSocketHandlerConfiguration : ConfigurationBase, IHttpSocketHandlerConfiguration
  {
  }
}
