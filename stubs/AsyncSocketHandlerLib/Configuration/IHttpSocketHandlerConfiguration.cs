// Part of the working replacement of the maker's socket-server library: the configuration type the hosts bind for HTTP handlers.

namespace AsyncSocketHandlerLib.Configuration
{
    /// <summary>
    /// The configuration of HTTP request handlers. The hosts bind it; no member of it is read.
    /// </summary>
    public interface IHttpSocketHandlerConfiguration
    {
    }
}
