/*
 * Keeps one message queue per shore tenant in a single shared instance, each mirrored to an
 * inqueue.json file in that tenant's messages folder. A tenant's queue is read from disk on first
 * use and then served from the cache. After every enqueue or successful dequeue the whole queue is
 * rewritten, or its file is deleted once the queue is empty. Both public methods take the same
 * lock, so the cache and the file change together. Only enqueuing creates a queue, and dequeuing
 * for a tenant with none returns false.
 */
using System.Collections.Generic;
using System.IO;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Common.Handlers
{
    public class ShoreServerMessageInQueue
    {
        private static readonly ShoreServerMessageInQueue _Instance = new ShoreServerMessageInQueue();

        /// <summary>
        /// A cached null means no file existed when the tenant was first checked, so later reads
        /// return null without looking at the disk again.
        /// </summary>
        private readonly Dictionary<OrillaShoreServerConfigurationTenant, MessageQueue> _cache =
            new Dictionary<OrillaShoreServerConfigurationTenant, MessageQueue>();

        private readonly object _syncRoot = new object();

        private ShoreServerMessageInQueue()
        {
        }

        public static ShoreServerMessageInQueue Instance => _Instance;

        private MessageQueue GetQueueForTenant(OrillaShoreServerConfigurationTenant tenant)
        {
            if (!_cache.TryGetValue(tenant, out var queue))
            {
                queue = TryLoadQueue(tenant);
                _cache[tenant] = queue;
            }

            return queue;
        }

        /// <summary>
        /// Unlike GetQueueForTenant this never returns null: a cached null is replaced by a new
        /// empty queue without the file being read again.
        /// </summary>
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

        private static string GetInqueuePath(OrillaShoreServerConfigurationTenant tenant)
        {
            return Path.Combine(OrillaFileSystemHelpers.GetOrillaShoreTenantMessagesFolder(tenant.TenantUid), "inqueue.json");
        }

        private static MessageQueue TryLoadQueue(OrillaShoreServerConfigurationTenant tenant)
        {
            var path = GetInqueuePath(tenant);

            if (!File.Exists(path))
                return null;

            return MessageQueue.Load(path);
        }

        private static void SaveQueue(OrillaShoreServerConfigurationTenant tenant, MessageQueue queue)
        {
            var path = GetInqueuePath(tenant);

            // An empty queue is deleted rather than saved, so a fresh process finds no file and
            // treats the tenant as having no messages.
            if (queue.Empty)
            {
                FileSystemHelpers.ForciblyDeleteFile(path, true);
                return;
            }

            queue.Save(path);
        }

        public void EnqueueMessage(OrillaShoreServerConfigurationTenant tenant, Message message)
        {
            lock (_syncRoot)
            {
                var queue = GetOrCreateQueueForTenant(tenant);
                queue.Enqueue(message);
                SaveQueue(tenant, queue);
            }
        }

        public bool TryDequeueMessage(OrillaShoreServerConfigurationTenant tenant, out Message message)
        {
            lock (_syncRoot)
            {
                var queue = GetQueueForTenant(tenant);

                // Taking the last message leaves the queue empty, so the save below removes the
                // file.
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
