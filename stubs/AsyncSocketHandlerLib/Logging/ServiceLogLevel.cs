// Part of the working replacement of the maker's socket-server library: the message categories a logger writes.

using System;

namespace AsyncSocketHandlerLib.Logging
{
    /// <summary>
    /// The categories of messages a logger writes; combine them with |. Each flag names the
    /// <see cref="IServiceLogger"/> methods it lets through.
    /// </summary>
    [Flags]
    public enum ServiceLogLevel
    {
        /// <summary>LogException and LogSocketHandlerException.</summary>
        Exception = 1,

        /// <summary>LogProgramFlowInfoMessage and LogThreadInfoMessage.</summary>
        ProgramFlowInfo = 2,

        /// <summary>LogSocketFlowMessage and LogHandlerFlowMessage.</summary>
        Sockets = 4,

        /// <summary>LogException and LogSocketHandlerException (as <see cref="Exception"/>).</summary>
        Error = 8,

        /// <summary>LogProgramFlowInfoMessage, which also carries the hosts' notices of failures.</summary>
        Warning = 16,

        /// <summary>LogProgramFlowInfoMessage, LogThreadInfoMessage and LogHandlerFlowMessage: the work of the services.</summary>
        Services = 32
    }
}
