/*
 * Carries the highest tray message level for a single background status reply.
 */
using GaldaTro.Orilla.Common;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    public class VesselServerBackgroundStatus
    {
        public MessageLevel HighestNewTrayMessageLevel { get; set; }
    }
}
