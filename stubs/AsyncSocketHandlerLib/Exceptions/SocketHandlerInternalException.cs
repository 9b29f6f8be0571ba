// Part of the working replacement of the maker's socket-server library: the exception that marks a connection the other side aborted.

using System;

namespace AsyncSocketHandlerLib.Exceptions
{
    /// <summary>
    /// Stands for a transport failure of a connection, such as a reset by the other side. The
    /// engine reports it as the inner exception of an <see cref="AggregateException"/>.
    /// </summary>
    public class SocketHandlerInternalException : Exception
    {
        /// <summary>
        /// Create the exception.
        /// </summary>
        /// <param name="message">What happened.</param>
        /// <param name="innerException">The transport exception.</param>
        public SocketHandlerInternalException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
