// Part of the working replacement of the maker's socket-server library: the logging switch the logger reads.

namespace AsyncSocketHandlerLib.Configuration
{
    /// <summary>
    /// The configuration the application logger reads before it writes a line.
    /// </summary>
    public interface ILoggingConfiguration
    {
        /// <summary>
        /// Gets whether log lines are written at all.
        /// </summary>
        bool LoggingEnabled { get; }
    }
}
