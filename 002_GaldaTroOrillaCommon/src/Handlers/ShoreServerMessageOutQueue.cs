/*
 * Keeps one persisted outbound message queue per shore tenant, cached in memory and mirrored to an
 * outqueue.json file in that tenant's messages folder. Every public call takes one lock, changes
 * the cached queue and then rewrites or deletes the file, so memory and disk move together. An
 * empty queue is stored as a missing file, and a missing or unreadable file loads as no queue at
 * all.
 */
using System.Collections.Generic;
using System.IO;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Common.Handlers
{
    /// <summary>
    /// Handles the Orilla.Shore outbound queue.
    /// </summary>
    public class ShoreServerMessageOutQueue
    {
        /// <summary>
        /// Single instance.
        /// </summary>
        private static readonly ShoreServerMessageOutQueue _Instance = new ShoreServerMessageOutQueue();

        /// <summary>
        /// Keyed by tenant configuration objects, so lookups rely on that type's equality. A cached
        /// null means the file was absent or unreadable when first looked up.
        /// </summary>
        private readonly IDictionary<OrillaShoreServerConfigurationTenant, MessageQueue> _cache =
            new Dictionary<OrillaShoreServerConfigurationTenant, MessageQueue>();

        /// <summary>
        /// Guards _cache and all tenants' queue files together; the private helpers assume the
        /// caller already holds it.
        /// </summary>
        private readonly object _syncRoot = new object();

        // Private mostly to ensure it's a singleton
        private ShoreServerMessageOutQueue()
        {
        }

        /// <summary>
        /// Singleton access for this object.
        /// </summary>
        public static ShoreServerMessageOutQueue Instance => _Instance;

        private MessageQueue GetQueueForTenant(OrillaShoreServerConfigurationTenant tenant)
        {
            // A null result is cached as well, so later dequeues skip the disk until an enqueue
            // replaces the null.
            if (!_cache.TryGetValue(tenant, out var queue))
            {
                queue = TryLoadQueue(tenant);
                _cache[tenant] = queue;
            }

            return queue;
        }

        private MessageQueue GetOrCreateQueueForTenant(OrillaShoreServerConfigurationTenant tenant)
        {
            if (!_cache.TryGetValue(tenant, out var queue))
            {
                queue = TryLoadQueue(tenant) ?? new MessageQueue();
                _cache[tenant] = queue;
            }
            else if (queue == null)
            {
                queue = new MessageQueue();
                _cache[tenant] = queue;
            }

            return queue;
        }

        private static string GetOutQueuePath(OrillaShoreServerConfigurationTenant tenant)
        {
            return Path.Combine(OrillaFileSystemHelpers.GetOrillaShoreTenantMessagesFolder(tenant.TenantUid), "outqueue.json");
        }

        private static MessageQueue TryLoadQueue(OrillaShoreServerConfigurationTenant tenant)
        {
            var path = GetOutQueuePath(tenant);
            if (!File.Exists(path))
            {
                return null;
            }

            return MessageQueue.Load(path);
        }

        private static void SaveQueue(OrillaShoreServerConfigurationTenant tenant, MessageQueue queue)
        {
            var path = GetOutQueuePath(tenant);
            if (queue.Empty)
            {
                // Deleting the file instead of saving an empty list keeps the missing-file state
                // that TryLoadQueue reads as no queue.
                FileSystemHelpers.ForciblyDeleteFile(path, true);
            }
            else
            {
                queue.Save(path);
            }
        }

        public void EnqueueMessage(OrillaShoreServerConfigurationTenant tenant, Message message)
        {
            lock (_syncRoot)
            {
                var queue = GetOrCreateQueueForTenant(tenant);
                queue.Enqueue(message);
                // Saving after every change means the file always holds the whole queue, including
                // the new message.
                SaveQueue(tenant, queue);
            }
        }

        public bool TryDequeueMessage(OrillaShoreServerConfigurationTenant tenant, out Message message)
        {
            lock (_syncRoot)
            {
                // The non-creating lookup means polling a tenant with nothing queued never creates
                // a queue object or a file.
                var queue = GetQueueForTenant(tenant);
                if (queue != null && queue.TryDequeue(out message))
                {
                    // The message leaves the file as soon as it is dequeued; if the caller then
                    // fails to handle it, nothing puts it back.
                    SaveQueue(tenant, queue);
                    return true;
                }

                message = null;
                return false;
            }
        }
    }
}
