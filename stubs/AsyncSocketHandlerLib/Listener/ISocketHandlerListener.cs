// Part of the working replacement of the maker's socket-server library: the listener of a service.

using System;
using AsyncSocketHandlerLib.Arguments;

namespace AsyncSocketHandlerLib.Listener
{
    /// <summary>
    /// Listens on the configured ports of a service and hands each connection to a handler.
    /// </summary>
    public interface ISocketHandlerListener
    {
        /// <summary>
        /// Raised when a port cannot be bound.
        /// </summary>
        event EventHandler<OnHandleExceptionEventArgs> OnException;

        /// <summary>
        /// Starts listening; does nothing when already started.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops listening and ends the running sessions; Start may be called again afterwards.
        /// </summary>
        void Stop();
    }
}
