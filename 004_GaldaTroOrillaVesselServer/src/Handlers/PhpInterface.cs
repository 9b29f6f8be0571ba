/*
 * Declares a named PHP handler with Start, a per-request HandlePhp taking an HttpListener context,
 * and Stop.
 */
using AsyncSocketHandlerLib.Logging;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    using System.Net;

    interface PhpInterface
    {
        string Name { get; }
		bool Start( IServiceLogger logger, PHPInfo phpInfo );
		void HandlePhp( string RawUrl, string Referrer, HttpListenerContext context, string fullPath );
		void Stop();
	}
}
