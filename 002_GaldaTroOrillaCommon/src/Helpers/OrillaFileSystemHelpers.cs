using System;
using System.IO;
using System.Linq;
using AsyncSocketHandlerLib.Logging;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Common.Helpers
{
    /// <summary>
    /// Folder layout of the vessel data root, and the classification of a path in it:
    /// <code>
    /// &lt;root&gt;/tenant_#&lt;tenantUid&gt;/
    ///     in_queue/                   mail waiting for routing (.content.msg + .manifest.json)
    ///     out_queue/normal|priority/  mail waiting for the shore session
    ///     out_queue_hold/             out-queue mail put on hold for two minutes
    ///     transactions/               files of a running shore session
    ///     inboxes/inbox_#&lt;mailboxUid&gt;/  delivered mail of each mailbox
    ///     imap/inbox_#&lt;mailboxUid&gt;/     IMAP-only messages (.eml) of each mailbox
    ///     backup/  temporary/  messages/  task_logs/
    /// </code>
    /// The getters only build paths; they create no folder.
    /// </summary>
    public static class OrillaFileSystemHelpers
    {
        private const string TenantFolderPrefix = "tenant_#";
        private const string InboxFolderPrefix = "inbox_#";
        private const string InQueueFolderName = "in_queue";
        private const string OutQueueFolderName = "out_queue";
        private const string OutQueueHoldFolderName = "out_queue_hold";
        private const string TransactionsFolderName = "transactions";
        private const string InboxesFolderName = "inboxes";
        private const string ImapFolderName = "imap";
        private const string BackupFolderName = "backup";
        private const string TemporaryFolderName = "temporary";
        private const string MessagesFolderName = "messages";
        private const string TaskLogsFolderName = "task_logs";
        private const string ManifestExtension = ".manifest.json";
        private const string MessageExtension = ".msg";

        /// <summary>
        /// The data root: ORILLA_VESSEL_ROOT when set, else the product folder in the common
        /// application data folder (ProgramData on Windows).
        /// </summary>
        public static string GetOrillaVesselRootFolder()
        {
            return EnvironmentHelper.GetVesselRootDirectory();
        }

        /// <summary>
        /// The root folder of a tenant, "tenant_#&lt;tenantUid&gt;" in the data root.
        /// </summary>
        public static string GetOrillaVesselTenantRootFolder(long tenantUid)
        {
            return Path.Combine(GetOrillaVesselRootFolder(), TenantFolderPrefix + tenantUid);
        }

        /// <summary>
        /// Mail waiting for routing (from the SMTP server and from shore).
        /// </summary>
        public static string GetOrillaVesselTenantInQueueFolder(long tenantUid)
        {
            return Path.Combine(GetOrillaVesselTenantRootFolder(tenantUid), InQueueFolderName);
        }

        /// <summary>
        /// Mail waiting for the shore session; it holds the sub-queues OutQueue.Normal and
        /// OutQueue.Priority.
        /// </summary>
        public static string GetOrillaVesselTenantOutQueueFolder(long tenantUid)
        {
            return Path.Combine(GetOrillaVesselTenantRootFolder(tenantUid), OutQueueFolderName);
        }

        /// <summary>
        /// Out-queue mail put on hold; it goes back to the out queue after two minutes.
        /// </summary>
        public static string GetOrillaVesselTenantOutQueueHoldFolder(long tenantUid)
        {
            return Path.Combine(GetOrillaVesselTenantRootFolder(tenantUid), OutQueueHoldFolderName);
        }

        /// <summary>
        /// Files of a running shore session.
        /// </summary>
        public static string GetOrillaVesselTenantTransactionsFolder(long tenantUid)
        {
            return Path.Combine(GetOrillaVesselTenantRootFolder(tenantUid), TransactionsFolderName);
        }

        /// <summary>
        /// The folder that holds one inbox folder per mailbox.
        /// </summary>
        public static string GetOrillaVesselTenantInboxesFolder(long tenantUid)
        {
            return Path.Combine(GetOrillaVesselTenantRootFolder(tenantUid), InboxesFolderName);
        }

        /// <summary>
        /// The inbox of a mailbox, "inbox_#&lt;mailboxUid&gt;" in the inboxes folder.
        /// </summary>
        public static string GetOrillaVesselTenantInboxFolder(long tenantUid, long mailboxUid)
        {
            return Path.Combine(GetOrillaVesselTenantInboxesFolder(tenantUid), InboxFolderPrefix + mailboxUid);
        }

        /// <summary>
        /// The IMAP-only messages (.eml) of a mailbox.
        /// </summary>
        public static string GetOrillaVesselTenantImapFolder(long tenantUid, long mailboxUid)
        {
            return Path.Combine(GetOrillaVesselTenantRootFolder(tenantUid), ImapFolderName, InboxFolderPrefix + mailboxUid);
        }

        /// <summary>
        /// Backup copies of sent mail.
        /// </summary>
        public static string GetOrillaVesselTenantBackupFolder(long tenantUid)
        {
            return Path.Combine(GetOrillaVesselTenantRootFolder(tenantUid), BackupFolderName);
        }

        /// <summary>
        /// Scratch files of the tenant's tasks.
        /// </summary>
        public static string GetOrillaVesselTenantTemporaryFolder(long tenantUid)
        {
            return Path.Combine(GetOrillaVesselTenantRootFolder(tenantUid), TemporaryFolderName);
        }

        /// <summary>
        /// The persisted JSON message queues (inqueue.json, outqueue.json).
        /// </summary>
        public static string GetOrillaVesselTenantMessagesFolder(long tenantUid)
        {
            return Path.Combine(GetOrillaVesselTenantRootFolder(tenantUid), MessagesFolderName);
        }

        /// <summary>
        /// Run logs of file imports and exports.
        /// </summary>
        public static string GetOrillaVesselTenantTaskLogsFolder(long tenantUid)
        {
            return Path.Combine(GetOrillaVesselTenantRootFolder(tenantUid), TaskLogsFolderName);
        }

        /// <summary>
        /// The persisted JSON message queues of a tenant on the shore side, in "shore_data" next to
        /// the application.
        /// </summary>
        public static string GetOrillaShoreTenantMessagesFolder(long tenantUid)
        {
            return Path.Combine(EnvironmentHelper.GetApplicationRootDirectory(), "shore_data", TenantFolderPrefix + tenantUid, MessagesFolderName);
        }

        /// <summary>
        /// Classifies the folder that holds the file: root, a tenant's root, one of its known
        /// sub-folders or an unknown one. The band (enabled, disabled, unexisting) follows the
        /// configured tenant. Paths outside the data root are Unknown.
        /// </summary>
        /// <param name="filePath">Full path of a file</param>
        /// <param name="configuration">The configuration that knows the tenant and its mailboxes</param>
        /// <param name="tenant">The configured tenant the folder belongs to; null if none</param>
        public static VesselFolderType GetOrillaVesselFolderTypeByFilePath(string filePath, AutoLoadedOrillaVesselServerConfiguration configuration, out OrillaVesselServerConfigurationTenant tenant)
        {
            tenant = null;

            var rootParts = SplitPath(GetOrillaVesselRootFolder());
            var folderParts = SplitPath(filePath);
            // The file name itself is not part of the folder.
            folderParts = folderParts.Take(folderParts.Length - 1).ToArray();

            if (folderParts.Length < rootParts.Length || !rootParts.SequenceEqual(folderParts.Take(rootParts.Length), StringComparer.OrdinalIgnoreCase))
            {
                return VesselFolderType.Unknown;
            }

            var parts = folderParts.Skip(rootParts.Length).ToArray();

            if (parts.Length == 0)
            {
                return VesselFolderType.Root;
            }

            if (!parts[0].StartsWith(TenantFolderPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return VesselFolderType.Unknown;
            }

            // The enabled band is the base; unexisting tenants add 100 and disabled ones 200.
            int band = 100;

            if (configuration.FindTenantByFolderName(parts[0], out tenant))
            {
                band = tenant.Enabled ? 0 : 200;
            }

            return (VesselFolderType)(band + (int)GetEnabledTenantFolderType(parts, configuration));
        }

        /// <summary>
        /// Classifies the folder as GetOrillaVesselFolderTypeByFilePath does and the file by its
        /// name: "x.msg" is a MessageFile when "x.msg.manifest.json" exists beside it, else a
        /// MessageFileThatHasNoManifest; "x.msg.manifest.json" is a MessageFileManifestThatHasMsg
        /// when "x.msg" exists, else a MessageFileManifest. Any other file is Unknown.
        /// </summary>
        /// <returns>True when both the folder and the file type are known</returns>
        public static bool GetOrillaVesselFileAndFolderTypeByFilePath(string filePath, AutoLoadedOrillaVesselServerConfiguration configuration, out VesselFolderType folderType, out OrillaFileType fileType, out OrillaVesselServerConfigurationTenant tenant)
        {
            folderType = GetOrillaVesselFolderTypeByFilePath(filePath, configuration, out tenant);
            fileType = OrillaFileType.Unknown;

            if (filePath.EndsWith(MessageExtension + ManifestExtension, StringComparison.OrdinalIgnoreCase))
            {
                fileType = File.Exists(filePath.Substring(0, filePath.Length - ManifestExtension.Length)) ? OrillaFileType.MessageFileManifestThatHasMsg : OrillaFileType.MessageFileManifest;
            }
            else if (filePath.EndsWith(MessageExtension, StringComparison.OrdinalIgnoreCase))
            {
                fileType = File.Exists(filePath + ManifestExtension) ? OrillaFileType.MessageFile : OrillaFileType.MessageFileThatHasNoManifest;
            }

            return folderType != VesselFolderType.Unknown && fileType != OrillaFileType.Unknown;
        }

        /// <summary>
        /// Moves the data of older versions, kept in "vessel_data" next to the application, into
        /// the data root. Files that already exist in the data root are left where they are, and the
        /// old folder is deleted once it is empty.
        /// </summary>
        /// <param name="logger">Logger for the outcome; may be null</param>
        /// <returns>False when the move failed</returns>
        public static bool MoveDataIfNeeded(IServiceLogger logger)
        {
            var oldFolder = Path.Combine(EnvironmentHelper.GetApplicationRootDirectory(), "vessel_data");

            if (!Directory.Exists(oldFolder))
            {
                return true;
            }

            var root = GetOrillaVesselRootFolder();

            try
            {
                foreach (var file in Directory.GetFiles(oldFolder, "*", SearchOption.AllDirectories))
                {
                    var target = Path.Combine(root, file.Substring(oldFolder.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

                    if (!File.Exists(target))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Move(file, target);
                    }
                }

                // The old folder goes once nothing is left in it.
                if (Directory.GetFiles(oldFolder, "*", SearchOption.AllDirectories).Length == 0)
                {
                    Directory.Delete(oldFolder, true);
                }

                logger?.LogProgramFlowInfoMessage($"Moved the data in \"{oldFolder}\" to \"{root}\".");

                return true;
            }
            catch (Exception e)
            {
                logger?.LogException(e, $"Could not move the data in \"{oldFolder}\" to \"{root}\".");

                return false;
            }
        }

        /// <summary>
        /// The folder type, in the enabled band, of the folder given by its parts below the data
        /// root (the first part is the tenant folder).
        /// </summary>
        private static VesselFolderType GetEnabledTenantFolderType(string[] parts, AutoLoadedOrillaVesselServerConfiguration configuration)
        {
            if (parts.Length == 1)
            {
                return VesselFolderType.EnabledTenantRoot;
            }

            var subFolder = parts[1].ToLowerInvariant();

            if (parts.Length == 2)
            {
                switch (subFolder)
                {
                    case InQueueFolderName:
                        return VesselFolderType.EnabledTenantInQueue;
                    case OutQueueHoldFolderName:
                        return VesselFolderType.EnabledTenantOutQueueHold;
                    case TransactionsFolderName:
                        return VesselFolderType.EnabledTenantTransactions;
                    case InboxesFolderName:
                        return VesselFolderType.EnabledTenantInboxRoot;
                }
            }
            else if (parts.Length == 3)
            {
                if (subFolder == OutQueueFolderName && string.Equals(parts[2], OutQueue.Normal, StringComparison.OrdinalIgnoreCase))
                {
                    return VesselFolderType.EnabledTenantNormalOutQueue;
                }

                if (subFolder == OutQueueFolderName && string.Equals(parts[2], OutQueue.Priority, StringComparison.OrdinalIgnoreCase))
                {
                    return VesselFolderType.EnabledTenantPriorityOutQueue;
                }

                if (subFolder == InboxesFolderName)
                {
                    return configuration.FindMailboxByInboxFolderName(parts[2], out _) ? VesselFolderType.EnabledTenantInboxKnown : VesselFolderType.EnabledTenantInboxUnknown;
                }
            }

            return VesselFolderType.EnabledTenantUnknownSubfolder;
        }

        /// <summary>
        /// Splits a path at both kinds of separator, as the callers build paths with either.
        /// </summary>
        private static string[] SplitPath(string path)
        {
            return path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
