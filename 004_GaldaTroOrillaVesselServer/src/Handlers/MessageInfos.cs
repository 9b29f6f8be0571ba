/*
 * Stores per-message sync state for vessel inboxes and reads it back. MessageInfo holds the Read
 * and Flagged values and metadata entries, each with the time it was last changed. It is kept as a
 * "<instance>.content.msg.info.json" file next to the message manifest. The "Formatted" properties
 * write the timestamps into the JSON in round-trip form but are ignored when the file is read
 * back. MessageInfos is a singleton that scans an inbox for message manifests and pairs each one
 * with its info file, or with a fresh default when no info file exists. It caches the results by
 * tenant, mailbox and message id, and reports whether every file could be read. The Set/Unset
 * helpers change a MessageInfo in place and then write it through SaveMessageInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using FrameworkClasses.Helpers;

using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.FileManifests;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    public class MessageInfo
    {
        private readonly Dictionary<string, string> _metadata = new Dictionary<string, string>();
        private readonly Dictionary<string, DateTime?> _metadataUpdatedOn = new Dictionary<string, DateTime?>();

        private MessageInfo() { }

        public MessageInfo(string messageId)
        {
            MessageId = messageId;
        }

        /// <summary>
        /// The "o" pattern keeps fractional seconds and the DateTimeKind marker, so the output text
        /// shows the exact stored value.
        /// </summary>
        private string FormatDateTime(DateTime value)
        {
            return value.ToString("o");
        }

        public string MessageId { get; set; }
        public string? MessageInstanceId { get; set; }

        public bool Read { get; set; }
        public DateTime? ReadUpdatedOn { get; set; }

        /// <summary>
        /// This is derived from ReadUpdatedOn, so the JSON copy only goes out. When a file is
        /// loaded, ReadUpdatedOn itself is the source and the incoming text is thrown away.
        /// </summary>
        public string? ReadUpdatedOnFormatted
        {
            get
            {
                if (ReadUpdatedOn == null) return null;

                return FormatDateTime(ReadUpdatedOn.Value);
            }
            set
            {
                // For deserialization only
            }
        }

        public bool Flagged { get; set; }
        public DateTime? FlaggedUpdatedOn { get; set; }

        public string? FlaggedUpdatedOnFormatted
        {
            get
            {
                if (FlaggedUpdatedOn == null) return null;

                return FormatDateTime(FlaggedUpdatedOn.Value);
            }
            set
            {
                // For deserialization only
            }
        }

        /// <summary>
        /// The dictionary is exposed by reference, so the Set/Unset helpers change this instance
        /// directly.
        /// </summary>
        public Dictionary<string, string> Metadata => _metadata;

        public Dictionary<string, DateTime?> MetadataUpdatedOn => _metadataUpdatedOn;

        /// <summary>
        /// A new dictionary is built on every get. Keys whose timestamp is null map to null, so
        /// every timestamped key also appears here.
        /// </summary>
        public Dictionary<string, string?> MetadataUpdatedOnFormatted
        {
            get
            {
                return _metadataUpdatedOn.ToDictionary(
                    pair => pair.Key,
                    pair =>
                    {
                        if (pair.Value == null) return null;

                        return FormatDateTime(pair.Value.Value);
                    }
                    );
            }
            set
            {
                // For deserialization only
            }
        }
    }

    internal class MessageInfos
    {
        static MessageInfos()
        {
            Instance = new MessageInfos();
        }

        public static MessageInfos Instance { get; private set; }

        /// <summary>
        /// Tuple keys compare by value, so equal tenant, mailbox and message id triples find the
        /// same entry.
        /// </summary>
        private readonly Dictionary<Tuple<long, long, string>, MessageInfo> _cache = new Dictionary<Tuple<long, long, string>, MessageInfo>();
        private readonly object _syncRoot = new object();

        /// <summary>
        /// Returns true only when every manifest, and every info file that exists, was read. The
        /// list still holds all the messages that did load.
        /// </summary>
        public bool TryGetMessageInfos(long tenantUid, long mailboxUid, out List<MessageInfo> messageInfos, out string? firstUnreadableFile)
        {
            bool read;

            messageInfos = ReadMessageInfos(tenantUid, mailboxUid, out read, out firstUnreadableFile);

            return read;
        }

        /// <summary>
        /// Completeness is discarded here, so callers cannot tell a partial scan from a full one.
        /// </summary>
        public IEnumerable<MessageInfo> GetMessageInfos(long tenantUid, long mailboxUid)
        {
            bool read;
            string? firstUnreadableFile;

            return ReadMessageInfos(tenantUid, mailboxUid, out read, out firstUnreadableFile);
        }

        private List<MessageInfo> ReadMessageInfos(
            long tenantUid,
            long mailboxUid,
            out bool complete,
            out string? firstUnreadableFile)
        {
            // Starts as complete. Any skipped file sets it to false, and only the first skipped
            // path is recorded.
            complete = true;
            firstUnreadableFile = null;
            var messageInfos = new List<MessageInfo>();

            // The whole scan holds the lock, so SaveMessageInfo waits until the scan ends and the
            // cache is rebuilt in a consistent state.
            lock (_syncRoot)
            {
                var tenantMailboxInboxFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantInboxFolder(tenantUid, mailboxUid);
                var directoryInfo = new DirectoryInfo(tenantMailboxInboxFolder);
                // A missing folder returns an empty list that still counts as complete.
                if (!directoryInfo.Exists) return messageInfos;

                FileInfo[] files;
                try
                {
                    files = directoryInfo.GetFiles("*.content.msg.manifest.json");
                }
                catch (DirectoryNotFoundException)
                {
                    return messageInfos;
                }

                var paths = files.Select(fi => fi.FullName);

                foreach (var path in paths)
                {
                    var messageFileInfoName = Path.GetFileName(path);

                    string json;
                    if (!FileSystemHelpers.TryReadAllTextShared(path, out json))
                    {
                        complete = false;
                        if (firstUnreadableFile == null) firstUnreadableFile = path;
                        continue;
                    }

                    MessageFileManifest? messageFileInfoManifest;
                    try
                    {
                        // JSON that fails to parse is handled the same way as a file that cannot
                        // be read.
                        messageFileInfoManifest = json.FromJson<MessageFileManifest>();
                    }
                    catch (Exception)
                    {
                        messageFileInfoManifest = null;
                    }

                    if (messageFileInfoManifest == null || string.IsNullOrWhiteSpace(messageFileInfoManifest.MessageId))
                    {
                        complete = false;
                        if (firstUnreadableFile == null) firstUnreadableFile = path;
                        continue;
                    }

                    var messageId = messageFileInfoManifest.MessageId;

                    // The instance id is the file name with the fixed suffix removed. For example,
                    // "abc.content.msg.manifest.json" gives "abc".
                    var messageInstanceId = messageFileInfoName.Remove(
                        messageFileInfoName.Length - ".content.msg.manifest.json".Length);
                    var messageFileInfoFile = $"{messageInstanceId}.content.msg.info.json";
                    var messageFileInfoPath = Path.Combine(tenantMailboxInboxFolder, messageFileInfoFile);

                    MessageInfo? messageInfo;
                    // With no info file, the message starts unread and unflagged with no
                    // timestamps, so the first shore timestamp always wins.
                    if (File.Exists(messageFileInfoPath))
                    {
                        messageInfo = LoadMessageInfo(messageFileInfoPath);
                        // When an info file exists but cannot be loaded, the message is left out.
                        // It does not fall back to defaults, which would overwrite its stored
                        // state.
                        if (messageInfo == null)
                        {
                            complete = false;
                            if (firstUnreadableFile == null) firstUnreadableFile = messageFileInfoPath;
                            continue;
                        }
                    }
                    else
                    {
                        messageInfo = new MessageInfo(messageId)
                        {
                            MessageInstanceId = messageInstanceId,
                        };
                    }

                    // Each scan replaces the cached entry with the newly loaded object.
                    _cache[new Tuple<long, long, string>(tenantUid, mailboxUid, messageId)] = messageInfo;

                    messageInfos.Add(messageInfo);
                }
            }

            return messageInfos;
        }

        /// <summary>
        /// Checks the cache first. On a miss it runs a full inbox scan after releasing the lock,
        /// and the scan takes the lock again itself.
        /// </summary>
        public MessageInfo? GetMessageInfo(long tenantUid, long mailboxUid, string messageId)
        {
            lock (_syncRoot)
            {
                MessageInfo? messageInfo;
                if (_cache.TryGetValue(new Tuple<long, long, string>(tenantUid, mailboxUid, messageId), out messageInfo))
                {
                    return messageInfo;
                }
            }

            var messageInfos = GetMessageInfos(tenantUid, mailboxUid);
            return messageInfos.FirstOrDefault(item => item.MessageId == messageId);
        }

        /// <summary>
        /// Returns null when the file cannot be read or cannot be parsed. Callers treat that as an
        /// unreadable file.
        /// </summary>
        private static MessageInfo? LoadMessageInfo(string infoFilePath)
        {
            string json;
            if (!FileSystemHelpers.TryReadAllTextShared(infoFilePath, out json))
            {
                return null;
            }

            try
            {
                return json.FromJson<MessageInfo>();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The file name comes from MessageInstanceId, so the object must carry the instance id
        /// found during the scan. Both the cache entry and the file are replaced under the lock.
        /// </summary>
        public void SaveMessageInfo(long tenantUid, long mailboxUid, MessageInfo messageInfo)
        {
            lock (_syncRoot)
            {
                var tenantMailboxInboxFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantInboxFolder(tenantUid, mailboxUid);
                var messageInfoFileName = $"{messageInfo.MessageInstanceId}.content.msg.info.json";
                var messageInfoPath = Path.Combine(tenantMailboxInboxFolder, messageInfoFileName);

                var key = new Tuple<long, long, string>(tenantUid, mailboxUid, messageInfo.MessageId);
                // The saved object replaces any other cache entry for its message id.
                _cache[key] = messageInfo;

                messageInfo.ToJsonFile(messageInfoPath, true);
            }
        }

        /// <summary>
        /// The fields are changed on the caller's object before the lock is taken. Only the cache
        /// update and the file write are serialized.
        /// </summary>
        public static void SetReadAndSave(long tenantUid, long mailboxUid, MessageInfo messageInfo, bool read, DateTime timestamp)
        {
            messageInfo.Read = read;
            messageInfo.ReadUpdatedOn = timestamp;

            Instance.SaveMessageInfo(tenantUid, mailboxUid, messageInfo);
        }

        public static void SetFlaggedAndSave(long tenantUid, long mailboxUid, MessageInfo messageInfo, bool flagged, DateTime timestamp)
        {
            messageInfo.Flagged = flagged;
            messageInfo.FlaggedUpdatedOn = timestamp;

            Instance.SaveMessageInfo(tenantUid, mailboxUid, messageInfo);
        }

        public static void SetMetadataAndSave(long tenantUid, long mailboxUid, MessageInfo messageInfo, string key, string value, DateTime timestamp)
        {
            messageInfo.Metadata[key] = value;
            messageInfo.MetadataUpdatedOn[key] = timestamp;

            Instance.SaveMessageInfo(tenantUid, mailboxUid, messageInfo);
        }

        /// <summary>
        /// The timestamp is written even when the key was absent, so the removal is kept as a dated
        /// marker and an older set will lose against it.
        /// </summary>
        public static void UnsetMetadataAndSave(long tenantUid, long mailboxUid, MessageInfo messageInfo, string key, DateTime timestamp)
        {
            if (messageInfo.Metadata.ContainsKey(key))
            {
                messageInfo.Metadata.Remove(key);
            }

            messageInfo.MetadataUpdatedOn[key] = timestamp;

            Instance.SaveMessageInfo(tenantUid, mailboxUid, messageInfo);
        }
    }
}
