using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace FrameworkClasses.Helpers
{
    /// <summary>
    /// Finds the running copies of a program.
    /// </summary>
    public static class ProcessHelpers
    {
        /// <summary>
        /// Gets the processes of the program with the given name, as Process.GetProcessesByName does.
        /// Mono names the other processes it runs after the runtime ("mono-sgen"), so where the
        /// command lines can be read (/proc) the mono processes that run "&lt;name&gt;.exe" count too.
        /// </summary>
        /// <param name="name">The program's name, without ".exe".</param>
        /// <returns>The processes found, each once.</returns>
        public static Process[] GetProcessesByName(string name)
        {
            var processes = Process.GetProcessesByName(name);
            if (!Directory.Exists("/proc"))
            {
                return processes;
            }

            var monoProcesses = Process.GetProcesses().Where(p => processes.All(known => known.Id != p.Id) && RunsWithMono(p.Id, name + ".exe"));
            return processes.Concat(monoProcesses).ToArray();
        }

        private static bool RunsWithMono(int processId, string fileName)
        {
            try
            {
                var arguments = File.ReadAllText($"/proc/{processId}/cmdline").Split('\0');
                return Path.GetFileName(arguments[0]).StartsWith("mono", StringComparison.Ordinal)
                    && arguments.Skip(1).Any(argument => string.Equals(Path.GetFileName(argument), fileName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception)
            {
                // the process has ended, or its command line cannot be read
                return false;
            }
        }
    }
}
