// Stand-in for a satellite terminal (a device): starts TerminalStandIn on 127.0.0.1 and the port given.
using System;
using System.Threading;

namespace SatelliteTerminalStandIn
{
    /// <summary>
    /// Runs the satellite terminal stand-in until the process is stopped.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Usage: SatelliteTerminal.exe port [--error]. With --error the data context commands are answered with ERROR.
        /// </summary>
        /// <param name="args">
        /// The command line arguments.
        /// </param>
        public static void Main(string[] args)
        {
            var terminal = new TerminalStandIn { AnswerError = Array.IndexOf(args, "--error") >= 0 };
            terminal.Start(args.Length > 0 ? int.Parse(args[0]) : 9998);
            Console.WriteLine("Satellite terminal stand-in listening on 127.0.0.1:{0}{1}; stop with Ctrl+C.", terminal.Port, terminal.AnswerError ? " (answering ERROR)" : "");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
