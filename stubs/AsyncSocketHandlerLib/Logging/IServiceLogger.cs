// Part of the working replacement of the maker's socket-server library: the logger interface of the services.

using System;
using AsyncSocketHandlerLib.Handlers;

namespace AsyncSocketHandlerLib.Logging
{
    /// <summary>
    /// The logger of a service. Each method writes one category of message; the logger's level
    /// decides which categories are written.
    /// </summary>
    public interface IServiceLogger
    {
        /// <summary>
        /// Starts the logger.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the logger and closes its file.
        /// </summary>
        void Stop();

        /// <summary>
        /// Logs an exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        void LogException(Exception exception);

        /// <summary>
        /// Logs an exception with a message.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="message">What was being done; may be empty.</param>
        void LogException(Exception exception, string message);

        /// <summary>
        /// Logs a message from a worker thread of a service.
        /// </summary>
        /// <param name="message">The message.</param>
        void LogThreadInfoMessage(string message);

        /// <summary>
        /// Logs a program flow message (start, stop, notable decisions).
        /// </summary>
        /// <param name="message">The message.</param>
        void LogProgramFlowInfoMessage(string message);

        /// <summary>
        /// Logs a protocol step of a handler.
        /// </summary>
        /// <param name="handler">The handler of the connection, or null when the message belongs to no connection.</param>
        /// <param name="message">The message.</param>
        void LogHandlerFlowMessage(SocketHandlerBase handler, string message);

        /// <summary>
        /// Logs a socket step of a connection.
        /// </summary>
        /// <param name="handler">The handler of the connection, or null.</param>
        /// <param name="message">The message.</param>
        void LogSocketFlowMessage(SocketHandlerBase handler, string message);

        /// <summary>
        /// Logs an exception of a connection.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="handler">The handler of the connection, or null.</param>
        /// <param name="message">What was being done.</param>
        void LogSocketHandlerException(Exception exception, SocketHandlerBase handler, string message);
    }
}
