using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    /// <summary>
    /// Determines the path to the temporary directory and the active web and html (Root) directories.
    /// </summary>
    internal class PHPInfo
    {
        #region Public members
        internal string webRoot;            // root web directory
        internal string phpRoot;
        internal string phpCGIPath;
        internal string htmlRoot;           // html web directory root
        internal string WindowsDirectory;
        internal string SystemDirectory;
        internal string WbemDirectory;
        internal string SystemDrive;
        internal string TempDirectory;
        internal uint imapPort;
        internal uint smtpPort;
        #endregion Public members

        /// <summary>
        /// Paths are computed once here; later changes to the assembly location or environment are
        /// not picked up.
        /// </summary>
        public PHPInfo()
        {
            CreateWebPaths();
            GetSystemInformation();
        }

        private void CreateWebPaths()
        {
            // Both roots sit beside the executing assembly and end with a backslash, so file names
            // can be appended directly.
            htmlRoot = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\web\\root\\";
            phpRoot = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\web\\php\\";
            phpCGIPath = phpRoot + "php-cgi.exe";
            // Without that bundled build, php-cgi is taken from the PATH (e.g. /usr/bin/php-cgi).
            if (!File.Exists(phpCGIPath))
            {
                phpCGIPath = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Select(folder => folder + Path.DirectorySeparatorChar + "php-cgi").FirstOrDefault(File.Exists) ?? phpCGIPath;
            }
        }

        private void GetSystemInformation()
        {
            WindowsDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            SystemDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // Avoids a doubled separator if the system folder path already ends with a backslash.
            if (SystemDirectory.EndsWith("\\"))
            {
                WbemDirectory = SystemDirectory + @"wbem";
            }
            else
            {
                WbemDirectory = SystemDirectory + @"\wbem";
            }
            // Drive root such as "C:\" is reduced to "C:" below, the form expected for a drive
            // variable. Where there is no system folder (Mono gives an empty one) it stays empty.
            SystemDrive = Environment.SystemDirectory.Length > 0 ? Path.GetPathRoot(Environment.SystemDirectory) : "";
            if (SystemDrive.EndsWith("\\"))
            {
                SystemDrive = SystemDrive.Replace("\\", "");
            }
            TempDirectory = Path.GetTempPath();
        }

        /// <summary>
        /// Reads the leading three characters as the code, e.g. "404 Not Found" gives 404; strings
        /// shorter than three characters give 200.
        /// </summary>
        public static int StatuscodeFromStatus(string value)
        {
            int code = 200;

            if (value.Length >= 3)
            {
                // On a non-numeric prefix TryParse sets code to 0, so the default 200 is lost and
                // 0 is returned.
                int.TryParse(value.Substring(0, 3), out code);
            }

            return code;
        }
    }
}
