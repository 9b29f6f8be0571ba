// Part of the working replacement of the maker's socket-server library: why a multiplexed session ends.

namespace AsyncSocketHandlerLib.Enums
{
    /// <summary>
    /// Why a multiplexed session is ended.
    /// </summary>
    public enum MpxSocketDisconnectReason
    {
        /// <summary>The server side asked for the end, for example after a disconnect request.</summary>
        ServerRequest = 0,

        /// <summary>The session was idle.</summary>
        Idle
    }
}
