using System;

namespace FrameworkClasses.Helpers
{
    /// <summary>
    /// One entry of the <see cref="TaskHelpers"/> table: a named lock with an expiry time. While
    /// locked, nobody else can take it; once unlocked, its expiry tells when the task is due again.
    /// </summary>
    public class TaskInfo
    {
        /// <summary>Create a new, unlocked and already expired entry.</summary>
        internal TaskInfo()
        {
            this.Expires = DateTime.MinValue;
        }

        /// <summary>Whether somebody holds the lock.</summary>
        public bool Locked { get; internal set; }

        /// <summary>When (UTC) the entry expires, i.e. when the task is due again.</summary>
        public DateTime Expires { get; internal set; }

        /// <summary>Tells whether the expiry time has passed.</summary>
        /// <returns>True when <see cref="Expires"/> is now or earlier.</returns>
        public bool IsExpired()
        {
            lock (TaskHelpers.SyncRoot)
            {
                return this.Expires <= DateTime.UtcNow;
            }
        }

        /// <summary>Releases the lock.</summary>
        /// <param name="expiresAfter">How long from now the entry stays unexpired (TryLockIfExpired fails until then); null or nothing expires it at once.</param>
        public void UnLock(TimeSpan? expiresAfter = null)
        {
            lock (TaskHelpers.SyncRoot)
            {
                this.Locked = false;
                this.Expires = DateTime.UtcNow + (expiresAfter ?? TimeSpan.Zero);
            }
        }
    }
}
