/*
 * Holds a cached, disk-backed outgoing message queue for each vessel tenant behind one shared
 * instance. Each queue is stored as outqueue.json in the tenant's messages folder and loaded
 * lazily the first time that tenant is seen. Every enqueue, and every dequeue that returns a
 * message, rewrites the file straight away, and the file is removed when the queue becomes empty.
 * A single lock guards the cache and the file for both public methods. A dequeue never creates a
 * queue, while an enqueue makes one when it is missing.
 */
using System.Collections.Generic;
using System.IO;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Common.Handlers
{
    public class VesselServerMessageOutQueue
    {
        private static readonly VesselServerMessageOutQueue _Instance = new VesselServerMessageOutQueue();

        /// <summary>
        /// Entries may hold null when no file existed on first lookup, and that null stays cached
        /// until an enqueue replaces it with a real queue.
        /// </summary>
        private readonly IDictionary<OrillaVesselServerConfigurationTenant, MessageQueue> _cache =
            new Dictionary<OrillaVesselServerConfigurationTenant, MessageQueue>();

        private readonly object _syncRoot = new object();

        private VesselServerMessageOutQueue()
        {
        }

        public static VesselServerMessageOutQueue Instance => _Instance;

        private MessageQueue GetQueueForTenant(OrillaVesselServerConfigurationTenant tenant)
        {
            if (!_cache.TryGetValue(tenant, out var queue))
            {
                queue = TryLoadQueue(tenant);
                _cache[tenant] = queue;
            }

            return queue;
        }

        /// <summary>
        /// Always returns a queue, creating an empty one if the file was absent or a null was
        /// cached, in which case the disk is not checked again.
        /// </summary>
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

        private static string GetOutQueuePath(OrillaVesselServerConfigurationTenant tenant)
        {
            return Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantMessagesFolder(tenant.TenantUid), "outqueue.json");
        }

        private static MessageQueue TryLoadQueue(OrillaVesselServerConfigurationTenant tenant)
        {
            var path = GetOutQueuePath(tenant);

            if (!File.Exists(path))
                return null;

            return MessageQueue.Load(path);
        }

        private static void SaveQueue(OrillaVesselServerConfigurationTenant tenant, MessageQueue queue)
        {
            var path = GetOutQueuePath(tenant);

            // Removing the file for an empty queue keeps the disk state in step with the cache
            // after a restart, since no file loads as no queue.
            if (queue.Empty)
            {
                FileSystemHelpers.ForciblyDeleteFile(path, true);
                return;
            }

            queue.Save(path);
        }

        public void EnqueueMessage(OrillaVesselServerConfigurationTenant tenant, Message message)
        {
            lock (_syncRoot)
            {
                var queue = GetOrCreateQueueForTenant(tenant);
                queue.Enqueue(message);
                SaveQueue(tenant, queue);
            }
        }

        public bool TryDequeueMessage(OrillaVesselServerConfigurationTenant tenant, out Message message)
        {
            lock (_syncRoot)
            {
                var queue = GetQueueForTenant(tenant);

                // On success the shortened queue is saved at once, and when this was the last
                // message the file is deleted.
                if (queue != null && queue.TryDequeue(out message))
                {
                    SaveQueue(tenant, queue);
                    return true;
                }

                message = null;
                return false;
            }
        }
    }
}
