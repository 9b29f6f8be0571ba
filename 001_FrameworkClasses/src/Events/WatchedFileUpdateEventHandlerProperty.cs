using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using FrameworkClasses.Helpers;

namespace FrameworkClasses.Events
{
    /// <summary>
    /// Watches a folder (tree) and raises an event for each file once it is available after a
    /// change: it still exists, can be opened exclusively and kept its size and write time for one
    /// check interval (so it is no longer being written). New or renamed folders raise their own
    /// event. Events are raised on a timer thread; exceptions of handlers are ignored.
    /// </summary>
    public class WatchedFileUpdateEventHandlerProperty
    {
        /// <summary>How often changed files are checked for availability.</summary>
        private static readonly TimeSpan _CheckInterval = TimeSpan.FromMilliseconds(250);

        private readonly string _path;
        private readonly string _filter;
        private readonly bool _includeSubdirectories;
        private readonly object _syncRoot = new object();
        private readonly object _checkLock = new object();

        /// <summary>The changed paths not announced yet, with the size and write time seen at the last check.</summary>
        private readonly Dictionary<string, Tuple<long, DateTime>> _pending = new Dictionary<string, Tuple<long, DateTime>>();

        private FileSystemWatcher _watcher;
        private Timer _timer;

        /// <summary>Raised when a file is available after it was created, changed or renamed.</summary>
        public event EventHandler<FileUpdateEventHandlerEventArgs> OnFileAvailableAfterChange;

        /// <summary>Raised when a folder was created or renamed.</summary>
        public event EventHandler<DirectoryUpdateEventHandlerEventArgs> OnDirectoryAvailableAfterChange;

        /// <summary>Create a new watcher.</summary>
        /// <param name="path">The folder to watch; it is created on Start when missing.</param>
        /// <param name="filter">The file name filter, e.g. "*".</param>
        /// <param name="includeSubdirectories">Whether the folders below <paramref name="path"/> are watched too.</param>
        /// <param name="startWatching">True to start watching at once; false to wait for <see cref="Start"/>.</param>
        public WatchedFileUpdateEventHandlerProperty(string path, string filter, bool includeSubdirectories, bool startWatching)
        {
            this._path = path;
            this._filter = filter;
            this._includeSubdirectories = includeSubdirectories;

            if (startWatching)
                this.Start();
        }

        /// <summary>Starts watching; does nothing when already started.</summary>
        public void Start()
        {
            lock (this._syncRoot)
            {
                if (this._watcher != null)
                    return;

                Directory.CreateDirectory(this._path);
                this._watcher = new FileSystemWatcher(this._path, this._filter)
                {
                    IncludeSubdirectories = this._includeSubdirectories,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size
                };
                this._watcher.Created += this.Watcher_Changed;
                this._watcher.Changed += this.Watcher_Changed;
                this._watcher.Renamed += this.Watcher_Changed;
                this._watcher.EnableRaisingEvents = true;
                this._timer = new Timer(this.CheckPending, null, _CheckInterval, _CheckInterval);
            }
        }

        /// <summary>Stops watching and forgets the changes not announced yet.</summary>
        public void Stop()
        {
            lock (this._syncRoot)
            {
                if (this._watcher == null)
                    return;

                this._watcher.EnableRaisingEvents = false;
                this._watcher.Dispose();
                this._watcher = null;
                this._timer.Dispose();
                this._timer = null;
                this._pending.Clear();
            }
        }

        /// <summary>Announces a file at once, e.g. one the caller has just moved into place.</summary>
        /// <param name="sender">The sender handed to the handlers (may be null).</param>
        /// <param name="filePath">The file.</param>
        public void TriggerEvent(object sender, string filePath)
        {
            this.Raise(this.OnFileAvailableAfterChange, sender, new FileUpdateEventHandlerEventArgs(new FileInfo(filePath)));
        }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            lock (this._syncRoot)
            {
                if (this._watcher != null)
                    this._pending[e.FullPath] = null;
            }
        }

        private void CheckPending(object state)
        {
            // A check still running (slow handlers) makes this tick skip.
            if (!Monitor.TryEnter(this._checkLock))
                return;

            try
            {
                List<string> paths;
                lock (this._syncRoot)
                {
                    paths = this._pending.Keys.ToList();
                }

                foreach (string path in paths)
                {
                    try
                    {
                        this.CheckPath(path);
                    }
                    catch (Exception)
                    {
                        // E.g. no access: the path is dropped rather than checked forever.
                        lock (this._syncRoot)
                        {
                            this._pending.Remove(path);
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(this._checkLock);
            }
        }

        private void CheckPath(string path)
        {
            FileInfo fileInfo = new FileInfo(path);
            Tuple<long, DateTime> seen = fileInfo.Exists ? Tuple.Create(fileInfo.Length, fileInfo.LastWriteTimeUtc) : null;
            bool available = seen != null && !FileSystemHelpers.FileIsInUse(path);

            lock (this._syncRoot)
            {
                Tuple<long, DateTime> lastSeen;
                if (!this._pending.TryGetValue(path, out lastSeen))
                    return;

                if (seen == null || (available && seen.Equals(lastSeen)))
                    this._pending.Remove(path);
                else
                {
                    this._pending[path] = seen;
                    return;
                }
            }

            if (seen != null)
                this.Raise(this.OnFileAvailableAfterChange, this, new FileUpdateEventHandlerEventArgs(fileInfo));
            else if (Directory.Exists(path))
            {
                // Files written into a new folder before the watcher followed it raised nothing.
                this.AddExistingFiles(path);
                this.Raise(this.OnDirectoryAvailableAfterChange, this, new DirectoryUpdateEventHandlerEventArgs(new DirectoryInfo(path)));
            }
        }

        private void AddExistingFiles(string directoryPath)
        {
            string[] files = Directory.GetFiles(directoryPath, this._filter, this._includeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            lock (this._syncRoot)
            {
                foreach (string file in files)
                {
                    if (this._watcher != null && !this._pending.ContainsKey(file))
                        this._pending[file] = null;
                }
            }
        }

        private void Raise<T>(EventHandler<T> handler, object sender, T e) where T : EventArgs
        {
            try
            {
                handler?.Invoke(sender, e);
            }
            catch
            {
                // Ignored, like the other event properties of this library.
            }
        }
    }
}
