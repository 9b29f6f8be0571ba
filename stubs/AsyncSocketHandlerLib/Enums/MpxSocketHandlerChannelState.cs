// Part of the working replacement of the maker's socket-server library: the state of one side of a multiplexed channel.

namespace AsyncSocketHandlerLib.Enums
{
    /// <summary>
    /// The state of one direction of a channel of a multiplexed connection.
    /// </summary>
    public enum MpxSocketHandlerChannelState
    {
        /// <summary>Nothing is being transferred; the default.</summary>
        Idle = 0,

        /// <summary>A transfer is running.</summary>
        Transferring
    }
}
