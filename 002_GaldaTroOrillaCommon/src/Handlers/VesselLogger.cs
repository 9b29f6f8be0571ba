/*
 * Debug-only logging hook for channel data, whose calls are dropped from builds that lack the
 * DEBUG symbol.
 */
using System.Diagnostics;
using GaldaTro.Orilla.Common.Models.Protocols;

namespace GaldaTro.Orilla.Common.Handlers
{
    static class VesselLogger
    {
        private static readonly object _SyncRoot = new object();

        [Conditional("DEBUG")]
        public static void Log(MpxChannelData channelData, string s)
        {

        }
    }
}
