using System;
using System.IO;
using System.Reflection;

namespace FrameworkClasses.Helpers
{
    /// <summary>
    /// Folders of the running program.
    /// </summary>
    public static class EnvironmentHelper
    {
        /// <summary>Environment variable that, when set, replaces the default data root (used by tests and by runs that keep their data in a folder of their own).</summary>
        public const string VesselRootEnvironmentVariable = "ORILLA_VESSEL_ROOT";

        /// <summary>Gets the vessel data root: ORILLA_VESSEL_ROOT when set, else the product folder in the common application data folder (ProgramData on Windows).</summary>
        /// <returns>The full folder path.</returns>
        public static string GetVesselRootDirectory()
        {
            string root = Environment.GetEnvironmentVariable(VesselRootEnvironmentVariable);
            return string.IsNullOrWhiteSpace(root)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GaldaTro", "OrillaVesselServer")
                : Path.GetFullPath(root);
        }

        /// <summary>Gets the folder of the program's entry assembly (of this library when there is no entry assembly, e.g. under a test host).</summary>
        /// <returns>The full folder path.</returns>
        public static string GetApplicationRootDirectory()
        {
            Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            return Path.GetDirectoryName(Path.GetFullPath(assembly.Location));
        }

        /// <summary>Gets the folder this library was loaded from.</summary>
        /// <returns>The full folder path.</returns>
        public static string GetAssemblyRootDirectory()
        {
            return Path.GetDirectoryName(Path.GetFullPath(typeof(EnvironmentHelper).Assembly.Location));
        }
    }
}
