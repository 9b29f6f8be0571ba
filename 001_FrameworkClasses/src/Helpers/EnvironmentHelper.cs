using System.IO;
using System.Reflection;

namespace FrameworkClasses.Helpers
{
    /// <summary>
    /// Folders of the running program.
    /// </summary>
    public static class EnvironmentHelper
    {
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
