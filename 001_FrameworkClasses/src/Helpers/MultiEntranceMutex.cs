using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace FrameworkClasses.Helpers
{
    /// <summary>
    /// A lock that one process of the machine holds at a time (e.g. one running server, service or
    /// console). It is a byte-range lock on a lock file named after the lock's Guid, which Windows
    /// (LockFile) and Mono (fcntl record locks) both enforce across processes; the operating system
    /// drops it when the holding process ends. The holder may Lock it again (each Lock needs an Unlock).
    /// The lock file lies in the common application data folder on Windows and in the temporary
    /// folder elsewhere.
    /// </summary>
    public class MultiEntranceMutex : IDisposable
    {
        private readonly string _lockFilePath;
        private FileStream _lockFile;
        private int _lockCount;

        /// <summary>Create a lock named after the program's entry assembly (one running copy of the program).</summary>
        public MultiEntranceMutex()
            : this((Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Name)
        {
        }

        /// <summary>Create a lock with the given name.</summary>
        /// <param name="id">The lock's name; every process using the same Guid uses the same lock.</param>
        public MultiEntranceMutex(Guid id)
            : this(id.ToString("D"))
        {
        }

        private MultiEntranceMutex(string name)
        {
            string folder = Environment.OSVersion.Platform == PlatformID.Win32NT ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) : Path.GetTempPath();
            this._lockFilePath = Path.Combine(folder, name + ".lock");
        }

        /// <summary>Takes the lock, waiting until it is free or the time is up.</summary>
        /// <param name="timeout">The longest time to wait.</param>
        /// <returns>True when this object holds the lock.</returns>
        public bool Lock(TimeSpan timeout)
        {
            lock (this)
            {
                if (this._lockCount > 0)
                {
                    this._lockCount++;
                    return true;
                }

                DateTime giveUp = DateTime.UtcNow + timeout;
                while (true)
                {
                    FileStream lockFile = null;
                    try
                    {
                        lockFile = new FileStream(this._lockFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
                        lockFile.Lock(0, 1);
                        this._lockFile = lockFile;
                        this._lockCount = 1;
                        return true;
                    }
                    catch (IOException)
                    {
                        lockFile?.Dispose();
                    }
                    catch (UnauthorizedAccessException)
                    {
                        lockFile?.Dispose();
                    }

                    if (DateTime.UtcNow >= giveUp)
                        return false;

                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>Gives back one Lock; the last one releases the lock for other processes. Does nothing when not held.</summary>
        public void Unlock()
        {
            lock (this)
            {
                if (this._lockCount == 0)
                    return;

                if (--this._lockCount == 0)
                {
                    try
                    {
                        this._lockFile.Unlock(0, 1);
                    }
                    finally
                    {
                        this._lockFile.Dispose();
                        this._lockFile = null;
                    }
                }
            }
        }

        /// <summary>Releases the lock if held.</summary>
        public void Dispose()
        {
            lock (this)
            {
                if (this._lockCount > 0)
                {
                    this._lockCount = 1;
                    this.Unlock();
                }
            }
        }
    }
}
