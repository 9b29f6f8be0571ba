/*
 * Static flags marking that a connect or a disconnect was requested.
 */
namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    internal static class ConnectionRequests
    {
        public static bool ConnectRequested { get; set; }
        public static bool DisconnectRequested { get; set; }
    }
}
