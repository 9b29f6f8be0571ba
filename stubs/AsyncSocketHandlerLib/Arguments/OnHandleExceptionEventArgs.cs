// Part of the working replacement of the maker's socket-server library: the argument of the exception events.

using System;

namespace AsyncSocketHandlerLib.Arguments
{
    /// <summary>
    /// The argument of the exception events of handlers and listeners.
    /// </summary>
    public class OnHandleExceptionEventArgs : EventArgs
    {
        /// <summary>
        /// Create the argument.
        /// </summary>
        /// <param name="exception">The exception that occurred.</param>
        public OnHandleExceptionEventArgs(Exception exception)
        {
            this.Exception = exception;
        }

        /// <summary>
        /// Gets the exception that occurred.
        /// </summary>
        public Exception Exception { get; }
    }
}
