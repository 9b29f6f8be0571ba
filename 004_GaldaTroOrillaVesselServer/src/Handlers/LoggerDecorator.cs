/*
 * Adapts the socket library's ILogger onto an IServiceLogger. LogLine formats its arguments and
 * forwards the text as a program-flow info message, and debug lines are dropped.
 */
using AsyncSocketHandlerLib.Logging;

using GaldaTro.Terminals;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    internal class LoggerDecorator : ILogger
    {
        private readonly IServiceLogger _serviceLogger;

        public LoggerDecorator(IServiceLogger serviceLogger)
        {
            _serviceLogger = serviceLogger;
        }

        public void LogDebugLine(string format, params object[] args)
        {
        }

        public void LogLine(string format, params object[] args)
        {
            var message = string.Format(format, args);
            _serviceLogger.LogProgramFlowInfoMessage(message);
        }
    }
}
