/*
 * Keeps one persisted inbound message queue per vessel tenant, cached in memory and mirrored to an
 * inqueue.json file in that tenant's messages folder. Each public call runs under a single lock,
 * updates the cached queue and then saves or deletes the file, so the file always matches memory.
 * A queue that becomes empty is stored as a deleted file, and a missing or corrupt file is treated
 * as no queue.
 */
using System.Collections.Generic;
using System.IO;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Common.Handlers
{
    /// <summary>
    /// Handles the Orilla.Vessel inbound queue.
    /// </summary>
    public class VesselServerMessageInQueue
    {
        /// <summary>
        /// Single instance.
        /// </summary>
        private static readonly VesselServerMessageInQueue _Instance = new VesselServerMessageInQueue();

        /// <summary>
        /// Tenant configuration objects are the keys, so lookups depend on that type's equality. A
        /// null value records that no usable file existed at first lookup.
        /// </summary>
        private readonly IDictionary<OrillaVesselServerConfigurationTenant, MessageQueue> _cache =
            new Dictionary<OrillaVesselServerConfigurationTenant, MessageQueue>();

        /// <summary>
        /// One lock covers every tenant's cache entry and file; the private helpers run only inside
        /// it.
        /// </summary>
        private readonly object _syncRoot = new object();

        // Private mostly to ensure it's a singleton
        private VesselServerMessageInQueue()
        {
        }

        /// <summary>
        /// Singleton access for this object.
        /// </summary>
        public static VesselServerMessageInQueue Instance => _Instance;

        private MessageQueue GetQueueForTenant(OrillaVesselServerConfigurationTenant tenant)
        {
            // Even a null load result is stored, so repeated dequeues on an idle tenant do not hit
            // the disk again.
            if (!_cache.TryGetValue(tenant, out var queue))
            {
                queue = TryLoadQueue(tenant);
                _cache[tenant] = queue;
            }

            return queue;
        }

        private MessageQueue GetOrCreateQueueForTenant(OrillaVesselServerConfigurationTenant tenant)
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

        private static string GetInqueuePath(OrillaVesselServerConfigurationTenant tenant)
        {
            return Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantMessagesFolder(tenant.TenantUid), "inqueue.json");
        }

        private static MessageQueue TryLoadQueue(OrillaVesselServerConfigurationTenant tenant)
        {
            var path = GetInqueuePath(tenant);
            if (!File.Exists(path))
            {
                return null;
            }

            return MessageQueue.Load(path);
        }

        private static void SaveQueue(OrillaVesselServerConfigurationTenant tenant, MessageQueue queue)
        {
            var path = GetInqueuePath(tenant);
            if (queue.Empty)
            {
                // An empty queue is represented by the absence of the file, which TryLoadQueue
                // returns as null.
                FileSystemHelpers.ForciblyDeleteFile(path, true);
            }
            else
            {
                queue.Save(path);
            }
        }

        public void EnqueueMessage(OrillaVesselServerConfigurationTenant tenant, Message message)
        {
            lock (_syncRoot)
            {
                var queue = GetOrCreateQueueForTenant(tenant);
                queue.Enqueue(message);
                // The whole queue is written after each enqueue, so a restart reloads every
                // message still pending.
                SaveQueue(tenant, queue);
            }
        }

        public bool TryDequeueMessage(OrillaVesselServerConfigurationTenant tenant, out Message message)
        {
            lock (_syncRoot)
            {
                // The lookup does not create a queue, so dequeuing from an unknown tenant just
                // caches null and returns false.
                var queue = GetQueueForTenant(tenant);
                if (queue != null && queue.TryDequeue(out message))
                {
                    // The file is rewritten at once without the dequeued message, so a failure in
                    // the caller's processing loses it from the queue.
                    SaveQueue(tenant, queue);
                    return true;
                }

                message = null;
                return false;
            }
        }
    }
}
