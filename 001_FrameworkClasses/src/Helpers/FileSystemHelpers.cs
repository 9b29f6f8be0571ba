using System;
using System.IO;
using System.Text;
using System.Threading;

namespace FrameworkClasses.Helpers
{
    /// <summary>
    /// File operations that create missing folders, clear the read-only flag, overwrite targets
    /// and (where asked) retry for a while when another thread or process briefly holds the file.
    /// </summary>
    public static class FileSystemHelpers
    {
        /// <summary>How often an operation is tried when retrying is asked for.</summary>
        private const int _RetryAttempts = 10;

        /// <summary>The pause between two attempts.</summary>
        private static readonly TimeSpan _RetryDelay = TimeSpan.FromMilliseconds(100);

        /// <summary>Deletes a file; a missing file counts as deleted.</summary>
        /// <param name="filePath">The file to delete.</param>
        /// <param name="retry">True to retry for about a second while the file is in use.</param>
        /// <returns>True when the file is gone, false when it could not be deleted.</returns>
        public static bool ForciblyDeleteFile(string filePath, bool retry = true)
        {
            return Attempt(retry, out Exception _, () =>
            {
                if (File.Exists(filePath))
                {
                    File.SetAttributes(filePath, FileAttributes.Normal);
                    File.Delete(filePath);
                }
            });
        }

        /// <summary>Moves a file like <see cref="ForciblyMoveFile(string, string, bool)"/> and points the caller's path at the new location.</summary>
        /// <param name="sourceFilePath">The file to move; set to <paramref name="targetFilePath"/> once moved.</param>
        /// <param name="targetFilePath">The new path of the file.</param>
        /// <exception cref="IOException">The file could not be moved (also other exceptions of the move).</exception>
        public static void ForciblyMoveFile(ref string sourceFilePath, string targetFilePath)
        {
            if (!ForciblyMoveFile(sourceFilePath, targetFilePath, true, out Exception exception))
                throw exception;

            sourceFilePath = targetFilePath;
        }

        /// <summary>Moves a file, creating the target folder and replacing a file already at the target. Moving a file onto itself does nothing.</summary>
        /// <param name="sourceFilePath">The file to move.</param>
        /// <param name="targetFilePath">The new path of the file.</param>
        /// <param name="retry">True to retry for about a second while a file is in use.</param>
        /// <returns>True when the file was moved.</returns>
        public static bool ForciblyMoveFile(string sourceFilePath, string targetFilePath, bool retry = true)
        {
            return ForciblyMoveFile(sourceFilePath, targetFilePath, retry, out Exception _);
        }

        /// <summary>Moves a file like <see cref="ForciblyMoveFile(string, string, bool)"/> and hands out the reason of a failure.</summary>
        /// <param name="sourceFilePath">The file to move.</param>
        /// <param name="targetFilePath">The new path of the file.</param>
        /// <param name="retry">True to retry for about a second while a file is in use.</param>
        /// <param name="exception">The exception of the last failed attempt, or null.</param>
        /// <returns>True when the file was moved.</returns>
        public static bool ForciblyMoveFile(string sourceFilePath, string targetFilePath, bool retry, out Exception exception)
        {
            return Attempt(retry, out exception, () =>
            {
                // Checked first, so a missing source never costs the file at the target.
                if (!File.Exists(sourceFilePath))
                    throw new FileNotFoundException("The file to move does not exist.", sourceFilePath);
                if (string.Equals(Path.GetFullPath(sourceFilePath), Path.GetFullPath(targetFilePath), PathComparison))
                    return;

                ForciblyPrepareTargetFilePath(targetFilePath, true);
                File.Move(sourceFilePath, targetFilePath);
            });
        }

        /// <summary>Copies a file, creating the target folder and replacing a file already at the target. The source is read with full sharing, so files another program holds open (e.g. a database) can be copied.</summary>
        /// <param name="sourceFilePath">The file to copy; it is not changed.</param>
        /// <param name="targetFilePath">The path of the copy.</param>
        public static void CopyFile(ref string sourceFilePath, string targetFilePath)
        {
            string source = sourceFilePath;
            if (!Attempt(true, out Exception exception, () =>
            {
                ForciblyPrepareTargetFilePath(targetFilePath, true);
                using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (FileStream output = new FileStream(targetFilePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    input.CopyTo(output);
                }
            }))
            {
                throw exception;
            }
        }

        /// <summary>Creates a folder and its parents when missing.</summary>
        /// <param name="directoryPath">The folder.</param>
        public static void ForciblyPrepareTargetDirectory(string directoryPath)
        {
            Directory.CreateDirectory(directoryPath);
        }

        /// <summary>Makes a file path ready to be written: creates its folder when missing.</summary>
        /// <param name="filePath">The file that is going to be written.</param>
        /// <param name="deleteExistingFile">True to also delete a file already at that path.</param>
        public static void ForciblyPrepareTargetFilePath(string filePath, bool deleteExistingFile = false)
        {
            string directoryPath = Path.GetDirectoryName(Path.GetFullPath(filePath));
            if (!string.IsNullOrEmpty(directoryPath))
                Directory.CreateDirectory(directoryPath);

            if (deleteExistingFile && File.Exists(filePath))
            {
                File.SetAttributes(filePath, FileAttributes.Normal);
                File.Delete(filePath);
            }
        }

        /// <summary>Deletes a folder with everything in it, retrying for about a second; failures are ignored (a missing folder counts as deleted).</summary>
        /// <param name="directoryPath">The folder.</param>
        public static void ForciblyDeleteDirectory(string directoryPath)
        {
            Attempt(true, out Exception _, () =>
            {
                if (!Directory.Exists(directoryPath))
                    return;
                foreach (string file in Directory.GetFiles(directoryPath, "*", SearchOption.AllDirectories))
                    File.SetAttributes(file, FileAttributes.Normal);
                Directory.Delete(directoryPath, true);
            });
        }

        /// <summary>Deletes every empty folder below the given folder (not the folder itself), deepest first; folders that cannot be deleted are left.</summary>
        /// <param name="directoryPath">The folder to clean up.</param>
        public static void ForciblyDeleteAllEmptySubDirectories(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
                return;

            foreach (string subDirectory in Directory.GetDirectories(directoryPath))
            {
                ForciblyDeleteAllEmptySubDirectories(subDirectory);
                try
                {
                    if (Directory.GetFileSystemEntries(subDirectory).Length == 0)
                        Directory.Delete(subDirectory, false);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>Tells whether a file is open elsewhere for writing, i.e. cannot be opened for reading without sharing write access.</summary>
        /// <param name="filePath">The file.</param>
        /// <returns>True when the file exists and that open fails; false for a missing file.</returns>
        public static bool FileIsInUse(string filePath)
        {
            if (!File.Exists(filePath))
                return false;

            try
            {
                using (new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
        }

        /// <summary>Reads a text file while other programs may still have it open for writing or deleting.</summary>
        /// <param name="filePath">The file.</param>
        /// <param name="text">The text read (encoding detected from a byte order mark, else UTF-8), or null.</param>
        /// <returns>True when the file was read.</returns>
        public static bool TryReadAllTextShared(string filePath, out string text)
        {
            try
            {
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    text = reader.ReadToEnd();
                    return true;
                }
            }
            catch
            {
                text = null;
                return false;
            }
        }

        /// <summary>Gets a new, unused path inside a folder; nothing is created there.</summary>
        /// <param name="directoryPath">The folder.</param>
        /// <returns>A path inside <paramref name="directoryPath"/> that no file or folder uses.</returns>
        public static string GetTempFileName(string directoryPath)
        {
            string path;
            do
            {
                path = Path.Combine(directoryPath, Path.GetRandomFileName());
            }
            while (File.Exists(path) || Directory.Exists(path));

            return path;
        }

        /// <summary>Turns a file name from an untrusted source (e.g. a mail attachment) into a plain file name: folder parts are dropped and characters not allowed in file names are replaced.</summary>
        /// <param name="fileName">The untrusted name, e.g. "..\..\boot.ini".</param>
        /// <param name="fallbackFileName">The name to use when nothing usable is left.</param>
        /// <returns>The plain file name (e.g. "boot.ini"), or <paramref name="fallbackFileName"/>.</returns>
        public static string SanitizeUntrustedFileName(string fileName, string fallbackFileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return fallbackFileName;

            string name = fileName.Replace('\\', '/');
            name = SecurityHelper.SanitizeFileName(name.Substring(name.LastIndexOf('/') + 1), true).Trim().TrimEnd('.', ' ');

            return name.Length == 0 ? fallbackFileName : name;
        }

        /// <summary>Tells whether a path, once resolved, lies inside a folder.</summary>
        /// <param name="path">The path to check.</param>
        /// <param name="directoryPath">The folder.</param>
        /// <returns>True when the full path of <paramref name="path"/> is below the full path of <paramref name="directoryPath"/>.</returns>
        public static bool PathIsInsideDirectory(string path, string directoryPath)
        {
            string fullPath = Path.GetFullPath(path);
            string root = Path.GetFullPath(directoryPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

            return fullPath.StartsWith(root, PathComparison);
        }

        /// <summary>How paths are compared: without case on Windows, exactly elsewhere.</summary>
        private static StringComparison PathComparison
        {
            get { return Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal; }
        }

        /// <summary>Runs an action once, or up to <see cref="_RetryAttempts"/> times while it fails with an I/O or access error.</summary>
        private static bool Attempt(bool retry, out Exception exception, Action action)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    exception = null;
                    return true;
                }
                catch (Exception e)
                {
                    exception = e;
                    if (!retry || attempt >= _RetryAttempts || !(e is IOException || e is UnauthorizedAccessException) || e is FileNotFoundException || e is DirectoryNotFoundException)
                        return false;
                }

                Thread.Sleep(_RetryDelay);
            }
        }
    }
}
