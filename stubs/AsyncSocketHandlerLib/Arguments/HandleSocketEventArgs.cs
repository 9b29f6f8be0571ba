// Part of the working replacement of the maker's socket-server library: the argument of the connection events.

using System;

namespace AsyncSocketHandlerLib.Arguments
{
    /// <summary>
    /// The argument of the connection events of a socket handler (for example OnHandleDisconnect).
    /// </summary>
    public class HandleSocketEventArgs : EventArgs
    {
    }
}
