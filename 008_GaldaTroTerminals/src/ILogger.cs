namespace GaldaTro.Terminals
{
    /// <summary>
    /// Message sink whose methods take string.Format-style arguments. LogDebugLine carries verbose
    /// diagnostics kept apart from normal progress lines.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Log a line of message.
        /// </summary>
        /// <param name="format">
        /// The message to log.
        /// </param>
        /// <param name="args">
        /// The arguments of the format string.
        /// </param>
        void LogLine(string format, params object[] args);

        /// <summary>
        /// Log a line of debug message.
        /// </summary>
        /// <param name="format">
        /// The message to log.
        /// </param>
        /// <param name="args">
        /// The arguments of the format string.
        /// </param>
        void LogDebugLine(string format, params object[] args);
    }
}
