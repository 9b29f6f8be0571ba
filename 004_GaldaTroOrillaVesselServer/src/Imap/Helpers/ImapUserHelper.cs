/*
 * Caches ImapUser objects by username, loading them on demand from a mailbox search in the
 * configuration. When the configuration updates, a generation counter is incremented and the cache
 * is cleared. TryGetUser compares the counter before and after loading and after storing, so a
 * user loaded from outdated configuration is not left in the cache.
 */
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Vessel.Server.Imap.Models;
using Ninject;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace GaldaTro.Orilla.Vessel.Server.Imap.Helpers
{
    public class ImapUserHelper
    {
        private readonly AutoLoadedOrillaVesselServerConfiguration _configuration;
        private readonly ConcurrentDictionary<string, ImapUser> _users;

        /// <summary>
        /// Incremented on each configuration update; loaders compare it to detect that a change
        /// happened while they worked.
        /// </summary>
        private int _generation;

        [Inject()]
        public ImapUserHelper(AutoLoadedOrillaVesselServerConfiguration configuration)
        {
            _users = new ConcurrentDictionary<string, ImapUser>();
            _configuration = configuration;
            _configuration.OnUpdated += ConfigurationUpdated;
        }


        public void ClearUserCache()
        {
            _users.Clear();
        }

        public bool TryGetUser(string username, out ImapUser imapUser)
        {
            // A cached entry is returned without consulting the configuration.
            if (_users.TryGetValue(username, out imapUser))
            {
                return true;
            }

            // Up to three attempts to load and cache a user while no update intervenes.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var currentGeneration = Volatile.Read(ref _generation);
                if (!TryLoadImapUser(username, out imapUser))
                {
                    // Unknown users are never cached.
                    return false;
                }

                //only save the user if its unchanged from before to here
                if (Volatile.Read(ref _generation) != currentGeneration)
                {
                    // An update happened during loading, so the result may be outdated; load
                    // again.
                    continue;
                }

                RemoveAndAdd(username, imapUser);
                //if the user has been changed after add - try to remove it because user may be unknown
                if (Volatile.Read(ref _generation) == currentGeneration)
                {
                    return true;
                }

                // An update arrived after storing and may have cleared the cache first, so the
                // entry is withdrawn.
                _users.TryRemove(username, out _);
            }

            // After three interrupted attempts, a fresh load is returned without caching it.
            return TryLoadImapUser(username, out imapUser);
        }

        private void ConfigurationUpdated(object sender, System.EventArgs e)
        {
            // The counter moves before the cache is cleared, so a loader that stores between the
            // two steps still sees the change.
            Interlocked.Increment(ref _generation);
            ClearUserCache();
        }

        private void RemoveAndAdd(string username, ImapUser newValue)
        {
            _users.TryRemove(username, out _);
            _users.TryAdd(username, newValue);
        }

        private bool TryLoadImapUser(string username, out ImapUser imapUser)
        {
            if (_configuration.TryFindMailboxBySearchString(username, out var mailbox, out var tenant))
            {
                imapUser = new ImapUser(tenant, mailbox);
                return true;
            }

            imapUser = null;
            return false;
        }
    }
}
