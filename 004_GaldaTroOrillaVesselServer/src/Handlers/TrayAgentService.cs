using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using AsyncSocketHandlerLib.Logging;
using FrameworkClasses.Containers;
using GaldaTro.Orilla.Common;
using GaldaTro.Orilla.Common.Enums;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.Statistics;

namespace GaldaTro.Orilla.Vessel.Server.Handlers;

/// <summary>
/// Single instance mode means all WCF calls share this object and its configuration concurrently.
/// </summary>
[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
public class TrayAgentService : ITrayAgentService
{
    public TrayAgentService(OrillaVesselServerConfiguration configuration, IServiceLogger logger,
        VesselServerProcessManager vesselServerProcessManager)
    {
        Configuration = configuration;
        Logger = logger;
        VesselServerProcessManager = vesselServerProcessManager;
    }

    private IServiceLogger Logger { get; }
    private OrillaVesselServerConfiguration Configuration { get; }
    private VesselServerProcessManager VesselServerProcessManager { get; }

    [System.Diagnostics.Conditional("DEBUG")]
    private void DebugLog(string format, params object[] args)
    {
        Log(format, args);
    }

    private void Log(string format, params object[] args)
    {
        Logger.LogThreadInfoMessage($"TrayAgentService | {string.Format(format, args)}");
    }

    /// <summary>
    /// Returns 0 for a missing folder and null when enumeration fails, so the tray can tell "empty"
    /// from "unknown".
    /// </summary>
    private int? GetFolderCount(string path)
    {
        try
        {
            DirectoryInfo folderInfo = new(path);
            if (!folderInfo.Exists)
            {
                return 0;
            }

            return folderInfo.GetDirectories().Length;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static int? GetMessageCount(string path)
    {
        try
        {
            DirectoryInfo folderInfo = new(path);
            if (!folderInfo.Exists)
            {
                return 0;
            }

            // Counts *.msg files in all subfolders, so any extra .msg files per message are also
            // counted.
            return folderInfo.GetFiles("*.msg", SearchOption.AllDirectories).Length;
        }
        catch (Exception)
        {
            return null;
        }
    }

    #region ITrayAgentService Members

    public string Ping()
    {
        try
        {
            return "Pong";
        }
        finally
        {
        }
    }

    public VesselServerStatus GetServerStatus()
    {
        OrillaVesselServerConfigurationTenant tenantConfiguration = Configuration.Tenant;
        if (tenantConfiguration != null)
        {
            // Updates and returns the shared status singleton rather than a copy, so every caller
            // sees the latest values.
            VesselServerStatus.Instance.ItemsInInQueue = GetMessageCount(Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantInQueueFolder(tenantConfiguration.TenantUid)));
            VesselServerStatus.Instance.ItemsInNormalOutQueue = GetMessageCount(Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueFolder(tenantConfiguration.TenantUid), "normal"));
            VesselServerStatus.Instance.ItemsInPriorityOutQueue = GetMessageCount(Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueFolder(tenantConfiguration.TenantUid), "priority"));
            VesselServerStatus.Instance.ItemsInHoldQueue = GetMessageCount(OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueHoldFolder(tenantConfiguration.TenantUid));
            VesselServerStatus.Instance.MailboxCount = tenantConfiguration.Mailboxes.Count;
            VesselServerStatus.Instance.InboxCount = GetFolderCount(OrillaFileSystemHelpers.GetOrillaVesselTenantInboxesFolder(tenantConfiguration.TenantUid));
            VesselServerStatus.Instance.TotalMessageCount = GetMessageCount(OrillaFileSystemHelpers.GetOrillaVesselTenantInboxesFolder(tenantConfiguration.TenantUid));
            VesselServerStatus.Instance.BackupModeActive = Server.Settings.Default.BackupModeActive;
        }
        else
        {
            // Without a tenant every count is null, meaning unknown, not zero.
            VesselServerStatus.Instance.ItemsInInQueue = null;
            VesselServerStatus.Instance.ItemsInNormalOutQueue = null;
            VesselServerStatus.Instance.ItemsInPriorityOutQueue = null;
            VesselServerStatus.Instance.ItemsInHoldQueue = null;
            VesselServerStatus.Instance.MailboxCount = null;
            VesselServerStatus.Instance.InboxCount = null;
            VesselServerStatus.Instance.TotalMessageCount = null;
            VesselServerStatus.Instance.BackupModeActive = false;
        }
        return VesselServerStatus.Instance;
    }

    public VesselServerBackgroundStatus GetServerBackgroundStatus()
    {
        return VesselServerStatus.Instance.GetVesselServerBackgroundStatus();
    }

    public void Connect()
    {
        try
        {
            // Credentials are checked before the flags are set, so an unconfigured tenant never
            // queues a connect; the fault text goes to the tray client.
            if (Configuration.Tenant == null || string.IsNullOrEmpty(Configuration.Tenant.ServerSettings.Settings.Username) ||
                string.IsNullOrEmpty(Configuration.Tenant.ServerSettings.Settings.Password))
            {
                throw new FaultException(new FaultReason("Cannot connect to Shore Server, because the credentials are missing.\r\n\r\nPlease open the Settings dialog and enter a user name and password."));
            }

            // Only raises flags; the connect happens elsewhere when these are picked up.
            ConnectionRequests.ConnectRequested = true;
            VesselServerStatus.Instance.PendingConnectRequest = true;
        }
        finally
        {
        }
    }

    public void Disconnect()
    {
        try
        {
            ConnectionRequests.DisconnectRequested = true;
            VesselServerStatus.Instance.PendingDisconnectRequest = true;
        }
        finally
        {
        }
    }

    /// <summary>
    /// Returns the live dictionary value views, not snapshots, so later changes to the session show
    /// through.
    /// </summary>
    public Tuple<ICollection<FileTransfer>, ICollection<FileTransfer>> GetFileTransfers()
    {
        try
        {
            FileTransferSession session = FileTransferSession.Current;
            if (session == null)
            {
                // Null means no transfer session exists, distinct from an empty pair.
                return null;
            }

            Dictionary<string, FileTransfer>.ValueCollection incomingFileTransfers = session.IncomingFileTransfers.Values;
            Dictionary<string, FileTransfer>.ValueCollection outgoingFileTransfers = session.OutgoingFileTransfers.Values;
            return new Tuple<ICollection<FileTransfer>, ICollection<FileTransfer>>(incomingFileTransfers, outgoingFileTransfers);
        }
        finally
        {
        }
    }

    public MailboxStatistics GetMailboxStatistics()
    {
        try
        {
            OrillaVesselServerConfigurationTenant tenantConfiguration = Configuration.Tenant;
            if (tenantConfiguration == null)
            {
                return null;
            }

            MailboxStatistics result = new();
            foreach (OrillaVesselServerConfigurationTenantMailbox mailbox in tenantConfiguration.Mailboxes)
            {
                MailboxInfo mailboxInfo = new()
                {
                    Mailbox = mailbox
                };

                DirectoryInfo inboxFolder = new(OrillaFileSystemHelpers.GetOrillaVesselTenantInboxFolder(tenantConfiguration.TenantUid, mailbox.MailboxUid));
                mailboxInfo.InboxFolderExists = inboxFolder.Exists;
                if (inboxFolder.Exists)
                {
                    // Only top-level *.content.msg files count toward size and message number,
                    // unlike the recursive *.msg totals in GetServerStatus.
                    FileInfo[] messageFiles = inboxFolder.GetFiles("*.content.msg");
                    mailboxInfo.MailboxSize = messageFiles.Sum(fi => fi.Length);
                    mailboxInfo.NumberOfMessages = messageFiles.Length;
                    // Unread and flagged counts come from the message index, not the files, so
                    // they may differ from NumberOfMessages.
                    mailboxInfo.NumberOfUnreadMessages = MessageInfos.Instance.GetMessageInfos(tenantConfiguration.TenantUid, mailbox.MailboxUid).Count(mi => !mi.Read);
                    mailboxInfo.NumberOfFlaggedMessages = MessageInfos.Instance.GetMessageInfos(tenantConfiguration.TenantUid, mailbox.MailboxUid).Count(mi => mi.Flagged);
                }
                else
                {
                    mailboxInfo.NumberOfMessages = 0;
                    mailboxInfo.NumberOfUnreadMessages = 0;
                    mailboxInfo.NumberOfFlaggedMessages = 0;
                }

                result.MailboxInfos.Add(mailboxInfo);
            }
            return result;
        }
        finally
        {
        }
    }

    public QueueStatistics GetQueueStatistics()
    {
        try
        {
            OrillaVesselServerConfigurationTenant tenantConfiguration = Configuration.Tenant;
            if (tenantConfiguration == null)
            {
                return null;
            }

            QueueStatistics result = new();

            string inQueueFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantInQueueFolder(tenantConfiguration.TenantUid);

            string outQueueFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueFolder(tenantConfiguration.TenantUid);
            string outQueueNormalFolder = Path.Combine(outQueueFolder, "normal");
            string outQueuePriorityFolder = Path.Combine(outQueueFolder, "priority");
            string outQueueHoldFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueHoldFolder(tenantConfiguration.TenantUid);

            string transactionsFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantTransactionsFolder(tenantConfiguration.TenantUid);
            string temporaryFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantTemporaryFolder(tenantConfiguration.TenantUid);

            result.InQueueInfo = GetQueueInfo(inQueueFolder);
            result.OutQueueNormalInfo = GetQueueInfo(outQueueNormalFolder);
            result.OutQueuePriorityInfo = GetQueueInfo(outQueuePriorityFolder);
            result.OutQueueHoldInfo = GetQueueInfo(outQueueHoldFolder);
            result.TransactionsInfo = GetQueueInfo(transactionsFolder);
            result.TemporaryInfo = GetQueueInfo(temporaryFolder);
            return result;
        }
        finally
        {
        }
    }

    /// <summary>
    /// A missing folder reports zero messages and zero size instead of throwing.
    /// </summary>
    private QueueInfo GetQueueInfo(string folder)
    {
        DirectoryInfo folderInfo = new(folder);
        FileInfo[] messageFiles = folderInfo.Exists ? folderInfo.GetFiles("*.content.msg") : [];
        return new QueueInfo
        {
            NumberOfMessages = messageFiles.Length,
            Size = messageFiles.Sum(fi => fi.Length)
        };
    }

    public Settings GetSettings()
    {
        try
        {
            // Returns a copy of the configuration so the client cannot alter the live instance
            // through the returned object.
            OrillaVesselServerConfiguration configuration = new();
            configuration.Update(Configuration);

            return new Settings(configuration, Server.Settings.Default.TerminalProfileId, Server.Settings.Default.CategoryFilter,
                            Server.Settings.Default.ShowDebugMessages, Server.Settings.Default.AutoScroll, Server.Settings.Default.BackupModeActive);
        }
        finally
        {
        }
    }

    public void UpdateSettings(Settings settings)
    {
        try
        {
            Server.Settings.Default.ShowDebugMessages = settings.ShowDebugMessages;
            Server.Settings.Default.CategoryFilter = settings.CategoryFilter;
            // The old profile id is captured before it is overwritten so the change can be logged
            // below.
            uint oldTerminalProfileId = Server.Settings.Default.TerminalProfileId;
            Server.Settings.Default.TerminalProfileId = settings.TerminalProfileId;
            Server.Settings.Default.AutoScroll = settings.AutoScroll;
            Server.Settings.Default.Save();

            string oldUsername = null;
            string oldPassword = null;
            OrillaVesselServerConfigurationTenant tenantConfiguration = Configuration.Tenant;
            if (tenantConfiguration != null)
            {
                // The diff must run before the profile list is cleared and replaced, while the old
                // profiles are still present.
                LogTerminalProfileChanges(oldTerminalProfileId, settings.TerminalProfileId, tenantConfiguration.ServerSettings.VesselServer.TerminalProfiles, settings.Configuration.Tenant.ServerSettings.VesselServer.TerminalProfiles);

                // Cleared first so Update adds the incoming profiles instead of merging them into
                // the old ones.
                tenantConfiguration.ServerSettings.VesselServer.TerminalProfiles.Clear();
                // Old credentials are read before Update so a change can be detected afterwards;
                // without a tenant they stay null.
                oldUsername = tenantConfiguration.ServerSettings.Settings.Username;
                oldPassword = tenantConfiguration.ServerSettings.Settings.Password;
            }
            Configuration.Update(settings.Configuration);
            Configuration.Save();

            tenantConfiguration = Configuration.Tenant;
            if (tenantConfiguration != null)
            {
                string newUsername = tenantConfiguration.ServerSettings.Settings.Username;
                string newPassword = tenantConfiguration.ServerSettings.Settings.Password;
                // The "||" binds loosely: a changed password always triggers, even when empty,
                // while a changed user name triggers only when both fields are filled.
                if ((!string.IsNullOrEmpty(newUsername) && !string.IsNullOrEmpty(newPassword) && newUsername != oldUsername) || newPassword != oldPassword)
                {
                    var terminalProfile = tenantConfiguration.ServerSettings.VesselServer.TerminalProfiles.SingleOrDefault(tp => tp.Id == Server.Settings.Default.TerminalProfileId);
                    // With a matching terminal profile selected and an interval of 0, no automatic
                    // connect is started; the user is asked to connect manually.
                    if (terminalProfile != null && tenantConfiguration.ServerSettings.Settings.IntervalSeconds == 0)
                    {
                        VesselServerStatus.Instance.AddMessage(MessageLevel.Information, "Configuration", "The user name and/or password were changed. Please click Connect to update the configuration.");
                    }
                    else
                    {
                        VesselServerStatus.Instance.AddMessage(MessageLevel.Information, "Configuration", "The user name and/or password were changed. A connection will be made to update the configuration.");
                        // The 2-second delay runs on a pool thread so the WCF call returns before
                        // the connect flags are raised.
                        Task.Factory.StartNew(() =>
                        {
                            // Delay 2 seconds before logging in
                            Thread.Sleep(2000);

                            VesselServerStatus.Instance.PendingConnectRequest = true;
                            ConnectionRequests.ConnectRequested = true;
                        });
                    }
                }
            }
        }
        finally
        {
        }
    }

    /// <summary>
    /// Logs differences only; any exception is logged and swallowed so a settings save is never
    /// blocked by this diff.
    /// </summary>
    private void LogTerminalProfileChanges(uint oldTerminalProfileId, uint newTerminalProfileId, ThreadSafeList<OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile> oldTerminalProfiles, ThreadSafeList<OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile> newTerminalProfiles)
    {
        try
        {
            OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile newTerminalProfile = GetProfileById(newTerminalProfileId, newTerminalProfiles);
            OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile oldTerminalProfile = GetProfileById(oldTerminalProfileId, oldTerminalProfiles);
            if (oldTerminalProfileId != newTerminalProfileId)
            {
                // Profile id 0 stands for plain TCP/IP and has no profile entry.
                if (newTerminalProfileId == 0)
                {
                    Logger.LogThreadInfoMessage("Terminal profile changed to \"TCP/IP\"");
                }
                else if (oldTerminalProfileId == 0)
                {
                    Logger.LogThreadInfoMessage($"Terminal profile changed from \"TCP/IP\" to \"{newTerminalProfile.Name}\"");
                    Logger.LogThreadInfoMessage($"New profile settings: {newTerminalProfile}");
                }
                else if (oldTerminalProfile == null)
                {
                    Logger.LogThreadInfoMessage($"Terminal profile changed from \"TCP/IP\" to \"{newTerminalProfile.Name}\"");
                }
                else
                {
                    Logger.LogThreadInfoMessage($"Terminal profile changed from to \"{oldTerminalProfile.Name}\" to \"{newTerminalProfile.Name}\"");
                    Logger.LogThreadInfoMessage($"Old Profile: {oldTerminalProfile}");
                    Logger.LogThreadInfoMessage($"New Profile: {newTerminalProfile}");
                }
            }
            else if (newTerminalProfile != null && oldTerminalProfile != null && newTerminalProfile.ToString() != oldTerminalProfile.ToString())
            {
                Logger.LogThreadInfoMessage("Terminal profile changed.");
                Logger.LogThreadInfoMessage($"Old Profile: {oldTerminalProfile}");
                Logger.LogThreadInfoMessage($"New Profile: {newTerminalProfile}");
            }


            // Profiles are matched by full ToString text, so an edited profile logs both as
            // removed and as added.
            foreach (OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile oldProfile in oldTerminalProfiles)
            {
                bool found = false;
                foreach (OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile newProfile in newTerminalProfiles)
                {
                    if (oldProfile.ToString() == newProfile.ToString())
                        found = true;
                }

                if (!found)
                    Logger.LogThreadInfoMessage($"Terminal profile removed: {oldProfile}");
            }

            foreach (OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile newProfile in newTerminalProfiles)
            {
                bool found = false;
                foreach (OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile oldProfile in oldTerminalProfiles)
                {
                    if (oldProfile.ToString() == newProfile.ToString())
                        found = true;
                }

                if (!found)
                    Logger.LogThreadInfoMessage($"Terminal profile added: {newProfile}");
            }
        }
        catch (Exception ex)
        {
            Logger.LogException(ex, "Exception comparing terminalprofiles.");
        }
    }

    private OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile GetProfileById(uint profileId, ThreadSafeList<OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile> terminalProfiles)
    {
        foreach (OrillaVesselServerConfigurationTenantServerSettingsTerminalProfile profile in terminalProfiles)
        {
            if (profile.Id == profileId)
                return profile;
        }

        return null;
    }

    public void ClearMessages()
    {
        VesselServerStatus.Instance.ClearMessages();
    }

    public void SetBackupMode(bool activate)
    {
        // Only acts on a real state change; repeated calls with the same value do nothing.
        if (!activate && Server.Settings.Default.BackupModeActive)
        {
            Server.Settings.Default.BackupModeActive = false;
            Server.Settings.Default.Save();
            // Leaving backup mode restarts the managed processes, then asks for a connect 2
            // seconds later to refresh the configuration.
            VesselServerProcessManager.StartAll();
            VesselServerStatus.Instance.AddMessage(MessageLevel.Information, "Configuration", "Backup mode has been deactivated. A connection will be made to update the configuration.");
            Task.Factory.StartNew(() =>
            {
                // Delay 2 seconds before logging in
                Thread.Sleep(2000);

                VesselServerStatus.Instance.PendingConnectRequest = true;
                ConnectionRequests.ConnectRequested = true;
            });
        }
        else if (activate && !Server.Settings.Default.BackupModeActive)
        {
            Server.Settings.Default.BackupModeActive = true;
            Server.Settings.Default.Save();
            // Entering backup mode stops all managed processes; no connect is requested.
            VesselServerProcessManager.StopAll();
            VesselServerStatus.Instance.AddMessage(MessageLevel.Information, "Configuration", "Backup mode has been activated.");
        }
    }

    public List<TaskRunLogItem> GetImportExportLogItems(long tenantUid, TaskType taskType, string taskId)
    {
        TaskRunLogsHelper taskRunLogsHelper = new(tenantUid, taskType, taskId, true);
        return taskRunLogsHelper.LogItems;
    }

    #endregion
}
