// Stand-in for the shore server (not part of this repository): the per-message state (read,
// flagged, deleted, metadata) the shore keeps for each mailbox of a tenant.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Handlers;
using GaldaTro.Orilla.Common.Models.Messages;

namespace ShoreStandIn
{
    /// <summary>
    /// The message states of one tenant's mailboxes, kept in mailboxinfo.json in the tenant folder.
    /// The vessel's Set*/Unset* messages update it; RequestMailboxInfo is answered from it.
    /// </summary>
    public class ShoreMailboxInfoStore
    {
        private readonly string _path;
        private readonly object _syncRoot = new object();

        /// <summary>
        /// Opens the store in the given tenant folder.
        /// </summary>
        public ShoreMailboxInfoStore(string tenantFolder)
        {
            _path = Path.Combine(tenantFolder, "mailboxinfo.json");
        }

        private Dictionary<long, Dictionary<string, MessageInfo>> Load()
        {
            return File.Exists(_path)
                ? File.ReadAllText(_path).FromJson<Dictionary<long, Dictionary<string, MessageInfo>>>()
                : new Dictionary<long, Dictionary<string, MessageInfo>>();
        }

        private MessageInfo GetOrAdd(Dictionary<long, Dictionary<string, MessageInfo>> all, long mailboxUid, string messageId)
        {
            if (!all.TryGetValue(mailboxUid, out var mailbox))
            {
                all[mailboxUid] = mailbox = new Dictionary<string, MessageInfo>();
            }
            if (!mailbox.TryGetValue(messageId, out var info))
            {
                mailbox[messageId] = info = new MessageInfo
                {
                    MessageId = messageId,
                    Metadata = new Dictionary<string, string>(),
                    MetadataUpdatedOn = new Dictionary<string, DateTime?>()
                };
            }
            return info;
        }

        /// <summary>
        /// Changes the state of one message; creates the entry when it does not exist.
        /// </summary>
        public void Update(long mailboxUid, string messageId, Action<MessageInfo> change)
        {
            lock (_syncRoot)
            {
                var all = Load();
                change(GetOrAdd(all, mailboxUid, messageId));
                all.ToJsonFile(_path, true);
            }
        }

        /// <summary>
        /// Returns the state of one message, or null.
        /// </summary>
        public MessageInfo Get(long mailboxUid, string messageId)
        {
            lock (_syncRoot)
            {
                return Load().TryGetValue(mailboxUid, out var mailbox) && mailbox.TryGetValue(messageId, out var info) ? info : null;
            }
        }

        /// <summary>
        /// Applies a Set*/Unset* message from the vessel; returns false for other messages.
        /// </summary>
        public bool Apply(Message message)
        {
            if (!(message.Payload is MailboxMessagePayload payload))
            {
                return false;
            }
            Update(payload.MailboxUid, payload.MessageId, info =>
            {
                switch (payload)
                {
                    case SetReadPayload read:
                        info.Read = read.Read;
                        info.ReadUpdatedOn = read.Timestamp;
                        break;
                    case SetFlaggedPayload flagged:
                        info.Flagged = flagged.Flagged;
                        info.FlaggedUpdatedOn = flagged.Timestamp;
                        break;
                    case SetDeletedPayload deleted:
                        info.Deleted = true;
                        info.DeletedUpdatedOn = deleted.Timestamp;
                        break;
                    case SetMetadataPayload metadata:
                        info.Metadata[metadata.Key] = metadata.Value;
                        info.MetadataUpdatedOn[metadata.Key] = metadata.Timestamp;
                        break;
                    case UnsetMetadataPayload metadata:
                        info.Metadata[metadata.Key] = null;
                        info.MetadataUpdatedOn[metadata.Key] = metadata.Timestamp;
                        break;
                }
            });
            return true;
        }

        /// <summary>
        /// The answer to RequestMailboxInfo: every message of the mailbox with a change after
        /// <paramref name="modifiedSince"/> (all of them when it is null).
        /// </summary>
        public UpdateMailboxInfoPayload GetUpdate(long mailboxUid, DateTime? modifiedSince)
        {
            var timestamp = DateTime.UtcNow;
            lock (_syncRoot)
            {
                Load().TryGetValue(mailboxUid, out var mailbox);
                var infos = (mailbox?.Values ?? Enumerable.Empty<MessageInfo>())
                    .Where(info => modifiedSince == null || new[] { info.ReadUpdatedOn, info.FlaggedUpdatedOn, info.DeletedUpdatedOn }
                        .Concat(info.MetadataUpdatedOn.Values)
                        .Any(changed => changed > modifiedSince));
                return new UpdateMailboxInfoPayload { MailboxUid = mailboxUid, MessageInfos = infos.ToArray(), Timestamp = timestamp };
            }
        }
    }
}
