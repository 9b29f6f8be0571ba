/*
 * Applies a shore server's UpdateMailboxInfo message to the vessel's local message state. The
 * handler first rescans the local inbox through MessageInfos to get a snapshot. It then matches
 * each shore entry to a local message by MessageId and either deletes the message files or merges
 * read, flagged and metadata changes. Each change is applied only when the shore timestamp,
 * shifted to vessel time, is newer than the local one. Every change goes through MessageInfos'
 * save helpers and is written to both the security log and the application log. The mailbox
 * watermark in MailboxManifests moves forward only when the local scan read every file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using AsyncSocketHandlerLib.Logging;

using FrameworkClasses.Helpers;

using GaldaTro.Orilla.Common.Handlers;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.FileManifests;
using GaldaTro.Orilla.Common.Models.Messages;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    internal class MessageInfoMessageHandlers
    {
        private readonly IServiceLogger _applicationLogger;
        private readonly OrillaVesselServerConfiguration _configuration;

        public MessageInfoMessageHandlers(IServiceLogger applicationLogger, OrillaVesselServerConfiguration configuration)
        {
            _applicationLogger = applicationLogger;
            _configuration = configuration;
        }

        /// <summary>
        /// Only "UpdateMailboxInfo" is supported. Any other name throws, so the caller must expect
        /// exceptions for unknown messages.
        /// </summary>
        public void Handle(Message message)
        {
            if (message.Name == "UpdateMailboxInfo")
            {
                HandleUpdateMailboxInfo(message);
            }
            else
            {
                throw new InvalidOperationException($"Unknown message: '{message.Name}'");
            }
        }

        /// <summary>
        /// Converteert een tijd van de wal (shore) server naar een tijd van de schip (vessel) server.
        /// </summary>
        private static DateTime ConvertToVesselTime(Message message, DateTime dateTime)
        {
            // Transfer offset between clocks, e.g. sent 12:00:00 by shore, received 12:00:05 on
            // vessel gives 5 s, and a shore time of 11:59:00 becomes 11:59:05. Transit delay is
            // folded into this offset.
            var delta = message.ReceivedAt.Subtract(message.SentAt);
            var vesselDateTime = dateTime.Add(delta);

            return vesselDateTime;
        }

        private void HandleUpdateMailboxInfo(Message message)
        {
            // This is a direct cast, so a payload of any other type throws InvalidCastException.
            var payload = (UpdateMailboxInfoPayload)message.Payload;
            var messageInfos = payload.MessageInfos;

            var tenantUid = _configuration.Tenant.TenantUid;
            var mailboxUid = payload.MailboxUid;

            List<MessageInfo> localMessageInfos;
            string firstUnreadableFile;
            // This is false when some manifest or info file could not be read. Those messages are
            // left out of localMessageInfos, and firstUnreadableFile names the first such file.
            var havCompleteBaseline =
                MessageInfos.Instance.TryGetMessageInfos(tenantUid, mailboxUid, out localMessageInfos, out firstUnreadableFile);
            // Works on a copy of the scanned list.
            var cachedMessageInfos = localMessageInfos.ToArray();

            var tenantMailboxInboxFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantInboxFolder(tenantUid, mailboxUid);

            foreach (var shoreMessageInfo in messageInfos)
            {
                // Shore entries with no local match are ignored. SingleOrDefault throws if two
                // local manifests report the same MessageId.
                var localMessageInfo = cachedMessageInfos.SingleOrDefault(mi => mi.MessageId == shoreMessageInfo.MessageId);

                if (localMessageInfo != null)
                {
                    var messageId = localMessageInfo.MessageId;
                    var messageInstanceId = localMessageInfo.MessageInstanceId;

                    // A delete needs both a timestamp and Deleted set to true. A delete is not
                    // compared with local timestamps, and it skips all other field updates.
                    if (shoreMessageInfo.DeletedUpdatedOn != null && shoreMessageInfo.Deleted)
                    {
                        DeleteMessage(tenantMailboxInboxFolder, messageInstanceId, messageId);
                    }
                    else
                    {
                        var messageInfoFileName = $"{messageInstanceId}.content.msg.manifest.json";
                        var messageInfoPath = Path.Combine(tenantMailboxInboxFolder, messageInfoFileName);

                        // Evaluate Read status
                        if (shoreMessageInfo.ReadUpdatedOn != null
                            && (
                                localMessageInfo.ReadUpdatedOn == null || ConvertToVesselTime(message, shoreMessageInfo.ReadUpdatedOn.Value) > localMessageInfo.ReadUpdatedOn.Value)
                           )
                        {
                            // The converted time is stored, so later comparisons are always made
                            // in vessel time.
                            var readUpdatedOn = ConvertToVesselTime(message, shoreMessageInfo.ReadUpdatedOn.Value);

                            SecurityLogger.LogMessageActivity($"Vessel Server has updated message while synchronizing with Shore server (read: {shoreMessageInfo.Read})", messageInfoPath);
                            _applicationLogger.LogThreadInfoMessage($"MessageInfoMessageHandlers | updated message {messageId} while synchronizing with Shore server [read '{shoreMessageInfo.Read}'].");
                            MessageInfos.SetReadAndSave(tenantUid, mailboxUid, localMessageInfo, shoreMessageInfo.Read, readUpdatedOn);
                        }

                        // Evaluate Flagged status
                        if (shoreMessageInfo.FlaggedUpdatedOn != null
                            && (
                                localMessageInfo.FlaggedUpdatedOn == null || ConvertToVesselTime(message, shoreMessageInfo.FlaggedUpdatedOn.Value) > localMessageInfo.FlaggedUpdatedOn.Value)
                           )
                        {
                            var flaggedMessageInfo = ConvertToVesselTime(message, shoreMessageInfo.FlaggedUpdatedOn.Value);

                            SecurityLogger.LogMessageActivity($"Vessel Server has updated message while synchronizing with Shore server (flagged: {shoreMessageInfo.Flagged})", messageInfoPath);
                            _applicationLogger.LogThreadInfoMessage($"MessageInfoMessageHandlers | updated message {messageId} while synchronizing with Shore server [flagged '{shoreMessageInfo.Flagged}'].");
                            MessageInfos.SetFlaggedAndSave(tenantUid, mailboxUid, localMessageInfo, shoreMessageInfo.Flagged, flaggedMessageInfo);
                        }

                        // Evaluate Metadata information
                        foreach (var pair in shoreMessageInfo.Metadata ?? new Dictionary<string, string>())
                        {
                            DateTime? metaDataUpdatedOn;
                            // Keys with no shore timestamp, or a null one, cannot be ordered and
                            // are skipped.
                            if (!shoreMessageInfo.MetadataUpdatedOn.TryGetValue(pair.Key, out metaDataUpdatedOn)) continue;
                            if (metaDataUpdatedOn == null) continue;

                            var timestampLocal = ConvertToVesselTime(message, metaDataUpdatedOn.Value);

                            // Applies the value when the key or its timestamp is missing locally,
                            // or when the shore time is newer. Equal timestamps keep the local
                            // value.
                            if (!(
                                !localMessageInfo.Metadata.ContainsKey(pair.Key)
                                || !localMessageInfo.MetadataUpdatedOn.ContainsKey(pair.Key)
                                || timestampLocal > localMessageInfo.MetadataUpdatedOn[pair.Key]
                                )) continue;

                            var value = pair.Value;

                            // A null value means the shore removed the key. The unset keeps the
                            // timestamp so that older shore values cannot bring the key back.
                            if (value == null)
                            {
                                SecurityLogger.LogMessageActivity($"Vessel Server has updated message while synchronizing with Shore server (unset metadata '{pair.Key}')", messageInfoPath);
                                _applicationLogger.LogThreadInfoMessage($"MessageInfoMessageHandlers | updated message {messageId} while synchronizing with Shore server [unset metadata '{pair.Key}'].");
                                MessageInfos.UnsetMetadataAndSave(tenantUid, mailboxUid, localMessageInfo, pair.Key, timestampLocal);
                            }
                            else
                            {
                                SecurityLogger.LogMessageActivity($"Vessel Server has updated message while synchronizing with Shore server (set metadata '{pair.Key}' to '{pair.Value}')", messageInfoPath);
                                _applicationLogger.LogThreadInfoMessage($"MessageInfoMessageHandlers | updated message {messageId} while synchronizing with Shore server [set metadata '{pair.Key}' to '{pair.Value}'].");
                                MessageInfos.SetMetadataAndSave(tenantUid, mailboxUid, localMessageInfo, pair.Key, value, timestampLocal);
                            }
                        }
                    }
                }
            }

            // The watermark is left unchanged, so the next sync starts from the previous point and
            // includes the messages that could not be read.
            if (!havCompleteBaseline)
            {
                _applicationLogger.LogThreadInfoMessage($"MessageInfoMessageHandlers | mailbox {mailboxUid} could not be read completely while synchronizing with Shore server; keeping the previous message info watermark. First file that could not be read: {firstUnreadableFile}.");
                return;
            }

            // The payload timestamp is stored exactly as sent, without ConvertToVesselTime.
            MailboxManifests.Instance.SetMessageInfoUpdatedOn(tenantUid, mailboxUid, payload.Timestamp);
        }

        /// <summary>
        /// A message is stored as three files that share the instance id prefix: the content, its
        /// manifest and its info. All three are removed before the deletion is logged.
        /// </summary>
        private void DeleteMessage(string inboxFolder, string messageInstanceId, string messageId)
        {
            var messageInfoFileName = $"{messageInstanceId}.content.msg";
            var messageInfoPath = Path.Combine(inboxFolder, messageInfoFileName);
            var messageManifestPath = $"{messageInfoPath}.manifest.json";
            var messageInfoJsonPath = $"{messageInfoPath}.info.json";

            FileSystemHelpers.ForciblyDeleteFile(messageInfoPath, true);
            FileSystemHelpers.ForciblyDeleteFile(messageManifestPath, true);
            FileSystemHelpers.ForciblyDeleteFile(messageInfoJsonPath, true);

            SecurityLogger.LogMessageActivity($"Vessel Server has deleted message while synchronizing with Shore server", messageManifestPath);
            _applicationLogger.LogThreadInfoMessage($"MessageInfoMessageHandlers | deleted message {messageId} while synchronizing with Shore server.");
        }
    }
}
