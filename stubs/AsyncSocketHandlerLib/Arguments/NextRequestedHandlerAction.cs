// Part of the working replacement of the maker's socket-server library: the step a handler asks the engine for next.

namespace AsyncSocketHandlerLib.Arguments
{
    /// <summary>
    /// What the socket handler engine does next with a connection; a handler sets it in
    /// <see cref="HandleSocketBEventArgs.NextAction"/> from each of its event handlers.
    /// </summary>
    public enum NextRequestedHandlerAction
    {
        /// <summary>Raise OnHandleInitialize; every session starts here.</summary>
        Initialize = 0,

        /// <summary>Raise OnHandleAsyncAction and wait for the task it returns.</summary>
        Wait,

        /// <summary>Wait up to the poll interval for data, then raise OnHandlePoll.</summary>
        Poll,

        /// <summary>Read up to <see cref="HandleSocketBEventArgs.Count"/> bytes into the receive buffer, then raise OnHandleReceive.</summary>
        Receive,

        /// <summary>Write the whole send buffer, then raise OnHandleSend.</summary>
        Send,

        /// <summary>Close the connection and end the session.</summary>
        Disconnect
    }
}
