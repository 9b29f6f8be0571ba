using System;
using System.Collections.Generic;
using System.Linq;

namespace FrameworkClasses.Helpers
{
    /// <summary>
    /// An in-process table of named locks with expiry, keyed by (scope, key), used to keep one
    /// task from running twice at once and to throttle how often it runs. An entry that does not
    /// exist behaves as unlocked and expired.
    /// </summary>
    public static class TaskHelpers
    {
        /// <summary>Guards the table and all <see cref="TaskInfo"/> entries.</summary>
        internal static readonly object SyncRoot = new object();

        /// <summary>Above this many entries, unlocked expired ones are dropped (they behave like missing ones).</summary>
        private const int _PurgeThreshold = 1000;

        private static readonly Dictionary<string, TaskInfo> _Tasks = new Dictionary<string, TaskInfo>();

        /// <summary>Takes the lock if nobody holds it, whether or not it has expired.</summary>
        /// <param name="scope">The scope, e.g. "OrillaClient".</param>
        /// <param name="key">The key inside the scope.</param>
        /// <param name="taskInfo">The entry (with its old <see cref="TaskInfo.Expires"/>) when locked, else null.</param>
        /// <returns>True when the lock was taken; the caller must UnLock it.</returns>
        public static bool TryLock(string scope, string key, out TaskInfo taskInfo)
        {
            return TryLock(scope, key, false, out taskInfo);
        }

        /// <summary>Takes the lock if nobody holds it and it has expired.</summary>
        /// <param name="scope">The scope, e.g. "fileLocks".</param>
        /// <param name="key">The key inside the scope.</param>
        /// <param name="taskInfo">The entry when locked, else null.</param>
        /// <returns>True when the lock was taken; the caller must UnLock it.</returns>
        public static bool TryLockIfExpired(string scope, string key, out TaskInfo taskInfo)
        {
            return TryLock(scope, key, true, out taskInfo);
        }

        /// <summary>
        /// Throttle: tells whether the entry is unlocked and expired, and if so restarts its expiry,
        /// so the next call within <paramref name="expiresAfter"/> returns false.
        /// </summary>
        /// <param name="scope">The scope, e.g. "holdqueue".</param>
        /// <param name="key">The key inside the scope.</param>
        /// <param name="expiresAfter">How long the entry stays unexpired after a true result.</param>
        /// <param name="slidingExpiration">True to restart the expiry on a false result too (the window then runs from the last call); false lets it run from the last true result.</param>
        /// <returns>True when the entry was unlocked and expired (or new).</returns>
        public static bool NotLockedOrExpired(string scope, string key, TimeSpan expiresAfter, bool slidingExpiration)
        {
            lock (SyncRoot)
            {
                TaskInfo taskInfo = GetOrAdd(scope, key);
                bool result = !taskInfo.Locked && taskInfo.Expires <= DateTime.UtcNow;
                if (result || (slidingExpiration && !taskInfo.Locked))
                    taskInfo.Expires = DateTime.UtcNow + expiresAfter;

                return result;
            }
        }

        /// <summary>
        /// Login throttle: registers an activity of the key that stays current for
        /// <paramref name="window"/>. Returns true when it could be registered because no earlier
        /// activity of the key is still current, and false (the caller then slows down) when one is.
        /// A success of the activity should end it with <see cref="ClearOutCurrentlyActiveExpiration"/>.
        /// </summary>
        /// <param name="scope">The scope, e.g. "Pop3MailBoxAuthentication".</param>
        /// <param name="key">The key inside the scope, e.g. the user name.</param>
        /// <param name="window">How long a registered activity stays current.</param>
        /// <returns>True when the activity was registered; false when an earlier one is still current.</returns>
        public static bool HadRecentActivity(string scope, string key, TimeSpan window)
        {
            return NotLockedOrExpired(scope, key, window, false);
        }

        /// <summary>Lets the entry's current expiry end now, so the next check of the key passes at once.</summary>
        /// <param name="scope">The scope.</param>
        /// <param name="key">The key inside the scope.</param>
        public static void ClearOutCurrentlyActiveExpiration(string scope, string key)
        {
            lock (SyncRoot)
            {
                TaskInfo taskInfo;
                if (_Tasks.TryGetValue(GetTableKey(scope, key), out taskInfo) && taskInfo.Expires > DateTime.UtcNow)
                    taskInfo.Expires = DateTime.UtcNow;
            }
        }

        private static bool TryLock(string scope, string key, bool onlyIfExpired, out TaskInfo taskInfo)
        {
            lock (SyncRoot)
            {
                taskInfo = GetOrAdd(scope, key);
                if (taskInfo.Locked || (onlyIfExpired && taskInfo.Expires > DateTime.UtcNow))
                {
                    taskInfo = null;
                    return false;
                }

                taskInfo.Locked = true;
                return true;
            }
        }

        private static TaskInfo GetOrAdd(string scope, string key)
        {
            string tableKey = GetTableKey(scope, key);
            TaskInfo taskInfo;
            if (!_Tasks.TryGetValue(tableKey, out taskInfo))
            {
                if (_Tasks.Count >= _PurgeThreshold)
                {
                    DateTime now = DateTime.UtcNow;
                    foreach (string oldKey in _Tasks.Where(pair => !pair.Value.Locked && pair.Value.Expires <= now).Select(pair => pair.Key).ToList())
                        _Tasks.Remove(oldKey);
                }

                taskInfo = new TaskInfo();
                _Tasks.Add(tableKey, taskInfo);
            }

            return taskInfo;
        }

        private static string GetTableKey(string scope, string key)
        {
            return scope + "\n" + key;
        }
    }
}
