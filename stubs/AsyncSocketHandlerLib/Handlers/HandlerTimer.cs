// Part of the working replacement of the maker's socket-server library: the monotonic clock of the handlers.

using System.Diagnostics;

namespace AsyncSocketHandlerLib.Handlers
{
    /// <summary>
    /// A monotonic clock in seconds, unaffected by changes of the system time.
    /// </summary>
    public sealed class HandlerTimer
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        /// <summary>
        /// Gets the seconds elapsed since the clock started.
        /// </summary>
        public double Duration => this._stopwatch.Elapsed.TotalSeconds;
    }
}
