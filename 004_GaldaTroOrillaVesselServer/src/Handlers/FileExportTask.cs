/*
 * Polls one configured directory for files matching a mask and mails them as attachments over
 * SMTP, repeating every IntervalSeconds until its ManualResetEvent is set. Each pass loads the
 * state saved under the tenant's file_exports folder, finds the sender's mailbox, and calls
 * Export, optionally while impersonating configured network credentials. Export compares each
 * file's UTC write time with the stored one to decide what has changed and what to attach. It then
 * sends one message, or one per file, through SendMessage with retries, applies the after-export
 * action and saves the state. Failures are reported to the server status, the logger and the
 * tenant's task run log, and the loop continues.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Security;
using System.Threading;
using AsyncSocketHandlerLib.Logging;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common;
using GaldaTro.Orilla.Common.Enums;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.Statistics;
using GaldaTro.Orilla.Vessel.Server.Helpers;
using AfterExportAction = GaldaTro.Orilla.Common.Models.Configuration.AfterExportAction;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    public class FileExportTask
    {
        #region Properties

        private IServiceLogger Logger { get; set; }
        private OrillaVesselServerConfigurationTenant Tenant { get; set; }
        private OrillaVesselServerConfigurationTenantFileExport FileExport { get; set; }
        private ManualResetEvent FileExportWaitHandle { get; set; }

        #endregion

        #region Constructor

        public FileExportTask(IServiceLogger logger, OrillaVesselServerConfigurationTenant tenant, OrillaVesselServerConfigurationTenantFileExport fileExport, ManualResetEvent fileExportWaitHandle)
        {
            Logger = logger;
            Tenant = tenant;
            FileExport = fileExport;
            FileExportWaitHandle = fileExportWaitHandle;
        }

        #endregion

        #region Private Methods

        [System.Diagnostics.Conditional("DEBUG")]
        private void DebugLog(string format, params object[] args)
        {
            Log(format, args);
        }

        private void Log(string format, params object[] args)
        {
            var line = string.Format(format, args);
            // Each line carries the export's Id, so lines from export tasks running at the same
            // time can be told apart.
            Logger.LogThreadInfoMessage(string.Format("FileExportTask | {0} | {1}", FileExport.Id, line));
        }

        #endregion

        #region Public Methods

        public void Execute()
        {
            Log("Started thread for file export {0} ('{1}') of tenant {2}.", FileExport.Id, FileExport.Name, Tenant.TenantUid);

            // The first pass runs at once. Afterwards WaitOne waits IntervalSeconds*1000 ms (60
            // gives 60000 ms) and returns false on timeout, which loops again. It returns true
            // once the handler sets the event, which ends the loop. A set event is noticed only
            // after the current pass.
            do
            {
                try
                {
                    // Reloaded from disk on every pass, so in-memory changes from a pass that did
                    // not save are lost.
                    var fileExportInfo = LoadFileExportInfo();

                    if (fileExportInfo.FirstRun)
                    {
                        Log("Running export for the first time.");
                    }

                    // Matches the primary account case-insensitively. SingleOrDefault throws when
                    // more than one mailbox matches, and that lands in the catch below like any
                    // other failure.
                    var mailbox = Tenant.Mailboxes.SingleOrDefault(m => string.Equals(m.PrimaryAccount, FileExport.SenderAddress, StringComparison.CurrentCultureIgnoreCase));

                    if (mailbox == null)
                        throw new InvalidOperationException("Unable to send messages to SMTP server, because no mailbox was found for the sender address.");

                    // Without a username the export runs under the process's own identity.
                    if (string.IsNullOrEmpty(FileExport.Username))
                        Export(fileExportInfo, mailbox);
                    else
                    {
                        // Impersonated work from every task locking this object runs one at a
                        // time. SMTP retry sleeps inside Export therefore also hold the lock.
                        lock (NetworkCredentialsImpersonator.ImpersonationLock)
                        {
                            using (new NetworkCredentialsImpersonator(FileExport.Domain, FileExport.Username, FileExport.Password))
                            {
                                Export(fileExportInfo, mailbox);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Every failure of a pass, including a missing mailbox, ends up here. The loop
                    // is not broken, and the next pass runs after the interval.
                    var statusMessage =
                        $"An error occurred while handling file export '{FileExport.Name}' ({FileExport.Id}).";

                    VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "FileExport", statusMessage, ex.Message);

                    Logger.LogException(ex, statusMessage);

                    // Writing the run log is guarded separately, so its own failure cannot escape
                    // and end the thread.
                    try
                    {
                        var item = new TaskRunLogItem
                        {
                            TaskId = FileExport.Id,
                            TaskType = TaskType.FileExport,
                            DateTime = DateTime.UtcNow,
                            Exception = ex.Message,
                        };

                        new TaskRunLogsHelper(Tenant.TenantUid, item.TaskType, item.TaskId, true) { LogItems = { item } }.WriteToDisk();
                    }
                    catch (Exception e)
                    {

                        Logger.LogException(e, $"Exception occured during ImportExport logging [export] [exception]");
                    }
                }

                
            } while (!FileExportWaitHandle.WaitOne((int)FileExport.IntervalSeconds * 1000));

            Log("The thread has received a stop signal.");

            Log("Finished thread for file export {0} ('{1}') of tenant {2}.", FileExport.Id, FileExport.Name, Tenant.TenantUid);
        }

        private void Export(FileExportInfo fileExportInfo, OrillaVesselServerConfigurationTenantMailbox mailbox)
        {
            // A missing directory only raises a warning. Nothing is sent or saved, and the state
            // on disk is left as it was.
            var directoryInfo = new DirectoryInfo(FileExport.Directory);

            if (!directoryInfo.Exists)
            {
                Log("Directory {0} does not exist.", FileExport.Directory);
                VesselServerStatus.Instance.AddMessage(MessageLevel.Warning, "FileExport", $"Handled file export '{FileExport.Name}' ({FileExport.Id}): directory '{FileExport.Directory}' does not exist.", null);
                return;
            }

            Log("Searching for files with mask {0} in directory {1}{2}.",
                FileExport.FileMask,
                FileExport.Directory,
                FileExport.IncludeSubdirectories ? " and all of its subdirectories" : "");

            var includeSubdirectories = FileExport.IncludeSubdirectories;

            // Applies the mask to the top directory only, or to every level when
            // IncludeSubdirectories is set.
            var files = directoryInfo.GetFiles(FileExport.FileMask,
                includeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);

            Log("There is/are {0} file(s) found.", files.Length);

            // The keys are copied to an array because entries are removed inside the loop. Entries
            // for files no longer found are dropped, so a file that disappears and later returns
            // counts as new.
            foreach (var fileName in fileExportInfo.LastWriteTimes.Keys.ToArray())
            {
                if (files.All(f => f.FullName != fileName))
                {
                    fileExportInfo.LastWriteTimes.Remove(fileName);
                }
            }

            var filesToAttach = new List<string>();
            var changedFiles = 0;

            if (fileExportInfo.FirstRun)
            {
                Log("Running export for the first time");
            }

            Log(FileExport.OnlySendChangedFiles
                    ? "File export is configured to only send changed files. All found files will now be compared to the previous file export."
                    : "File export is configured to send all files, whether they are changed or not.");

            // A file counts as changed when it has no stored time or its LastWriteTimeUtc is later
            // than the stored time. Example: stored 10:00 and now 10:05 means changed; stored
            // 10:05 and now 10:05 means unchanged. With OnlySendChangedFiles only changed files
            // are attached; otherwise every file is attached and changed files are only counted.
            foreach (var fileInfo in files)
            {
                if (FileExport.OnlySendChangedFiles)
                {
                    DateTime lastWriteTime;

                    if (fileExportInfo.LastWriteTimes.TryGetValue(fileInfo.FullName, out lastWriteTime))
                    {
                        if (fileInfo.LastWriteTimeUtc > lastWriteTime)
                        {
                            filesToAttach.Add(fileInfo.FullName);
                            ++changedFiles;
                        }
                    }
                    else
                    {
                        filesToAttach.Add(fileInfo.FullName);
                        ++changedFiles;
                    }
                }
                else
                {
                    DateTime lastWriteTime;

                    if (fileExportInfo.LastWriteTimes.TryGetValue(fileInfo.FullName, out lastWriteTime))
                    {
                        if (fileInfo.LastWriteTimeUtc > lastWriteTime)
                        {
                            ++changedFiles;
                        }
                    }
                    else
                    {
                        ++changedFiles;
                    }

                    filesToAttach.Add(fileInfo.FullName);
                }

                // Every found file's stored time is updated before anything is sent. It reaches
                // disk only through the save in the success path, so after a failed send the next
                // pass sees the same files as changed again.
                fileExportInfo.LastWriteTimes[fileInfo.FullName] = fileInfo.LastWriteTimeUtc;
            }

            Log("File export has detected {0} changed file(s) and {1} total file(s).", changedFiles, filesToAttach.Count);

            string errorMessage = null;
            
            if (filesToAttach.Count > 0)
            {
                // With OnlyWhenChanged, a set with no changed files sends no mail and returns
                // before saving state.
                if (FileExport.OnlyWhenChanged && changedFiles == 0)
                {
                    Log("No mail is sent, because the file export is configured to only send a mail when files are changed.");
                    
                    VesselServerStatus.Instance.AddMessage(MessageLevel.Information, "FileExport", $"Handled file export '{FileExport.Name}' ({FileExport.Id}): no message needs to be sent.", null);

                    return;
                }

                var sentMessages = 0;

                var success = true;

                var isInitialDryRun = false;

                // Initial dry run: when FirstRun is set and DryRun is on, nothing is mailed. The
                // write times found are still saved below, so only later changes get sent.
                // FirstRun is cleared before that save.
                if (fileExportInfo.FirstRun && FileExport.DryRun)
                {
                    Log("A dry first run was selected, the existing files wil not be sent.");

                    success = true;

                    fileExportInfo.FirstRun = false;

                    isInitialDryRun = true;
                }
                else if (FileExport.MessagePerAttachment)
                {
                    // One message per file. success becomes false if any send fails, and
                    // errorMessage holds only the outcome of the last SendMessage call.
                    foreach (var fileNameToAttach in filesToAttach)
                    {
                        using (var message = new MailMessage(FileExport.SenderAddress, FileExport.RecipientAddress, FileExport.Subject, $"Orilla Mail File Export\r\nPlease see attached files of file export {FileExport.Id} ({FileExport.Name}).")
                        {
                            Attachments =
                            {
                                new Attachment(fileNameToAttach)
                                {
                                }
                            }
                        })
                        {
                            if (SendMessage(mailbox, message, out errorMessage))
                            {
                                ++sentMessages;
                            }
                            else
                            {
                                success = false;
                            }
                        }
                    }
                }
                else
                {
                    // All attachments go into one message, so a single failure fails the whole
                    // batch.
                    using (var message = new MailMessage(FileExport.SenderAddress, FileExport.RecipientAddress, FileExport.Subject, $"Orilla Mail File Export\r\nPlease see attached files of file export {FileExport.Id} ({FileExport.Name})."))
                    {

                        foreach (var fileNameToAttach in filesToAttach)
                        {
                            message.Attachments.Add(new Attachment(fileNameToAttach)
                            {
                            });
                        }

                        if (SendMessage(mailbox, message, out errorMessage))
                        {
                            ++sentMessages;
                        }
                        else
                        {
                            success = false;
                        }
                    }
                }

                // The after-export action, the state save and the run-log entry happen only when
                // every send succeeded or on the initial dry run.
                if (success)
                {
                    if (isInitialDryRun)
                    {
                        VesselServerStatus.Instance.AddMessage(MessageLevel.Information, "FileExport", $"Handled file export '{FileExport.Name}' ({FileExport.Id}): Initial dry run successful. No messages sent. {filesToAttach.Count} file{(filesToAttach.Count == 1 ? "" : "s")} handled.", null);
                    }
                    else
                    {
                        VesselServerStatus.Instance.AddMessage(MessageLevel.Information, "FileExport", $"Handled file export '{FileExport.Name}' ({FileExport.Id}): successfully sent {sentMessages} message{(sentMessages == 1 ? "" : "s")} containing a total of {filesToAttach.Count} file{(filesToAttach.Count == 1 ? "" : "s")}.", null);
                    }

                    try
                    {
                        // A dry run forces None, so existing files are neither deleted nor moved.
                        switch (isInitialDryRun ? AfterExportAction.None : FileExport.GetAfterExportAction())
                        {
                            case AfterExportAction.None:
                                break;

                            case AfterExportAction.Delete:
                                Log(
                                    $"File export [({FileExport.Id}){FileExport.Name}] is going to delete {filesToAttach.Count} file(s) because actionAfterExport is 'delete'.");
                                filesToAttach.ForEach(x => FileSystemHelpers.ForciblyDeleteFile(x, false));
                                // Clears every stored time, including those of unchanged files
                                // that were not attached and not deleted, so all of them count as
                                // new on the next pass.
                                fileExportInfo.LastWriteTimes.Clear();
                                break;

                            case AfterExportAction.Move:

                                if (string.IsNullOrWhiteSpace(FileExport.MoveToFolderAfterExport))
                                {
                                    Log("File export [(" + FileExport.Id + ")" + FileExport.Name +
                                        "] cannot move file(s) because moveToFolderAfterExport is null or whitespace.");
                                    break;
                                }

                                var failedFiles = new List<string>();

                                filesToAttach.ForEach(delegate(string file)
                                {
                                    // The target path comes from a case-sensitive replacement of
                                    // every occurrence of Directory in the path. Example:
                                    // 'C:\in\sub\a.csv' with Directory 'C:\in' and target 'D:\out'
                                    // becomes 'D:\out\sub\a.csv'.
                                    var finalResult = file.Replace(FileExport.Directory,
                                        FileExport.MoveToFolderAfterExport);
                                    if (!FileSystemHelpers.ForciblyMoveFile(file,
                                        finalResult,
                                        false, out var ex))
                                    {
                                        Log(
                                            "File Export [({0}){1}] could not complete AfterExportAction[{2}] exception caught while moving file to new location[{3}] exception[{4}] stacktrace: {5}",
                                            FileExport.Id, FileExport.Name, FileExport.GetAfterExportAction(), finalResult, ex.Message, ex.StackTrace);
                                        failedFiles.Add(file);
                                    }
                                });

                                // Files that failed to move are taken out of the list, so the
                                // logged count and the 'attachments' run-log metadata cover only
                                // moved files.
                                failedFiles.ForEach(f => filesToAttach.Remove(f));

                                Log(
                                    $"File export [({FileExport.Id}){FileExport.Name}] moved {filesToAttach.Count} file(s) because actionAfterExport was 'move'.");

                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failing action is only logged. The state is still saved and the run is
                        // still recorded.
                        Log(
                            "File Export [({0}){1}] could not complete AfterExportAction[{2}] exception[{3}] stacktrace: {4}",
                            FileExport.Id, FileExport.Name, FileExport.GetAfterExportAction(), ex.Message, ex.StackTrace);
                    }

                    // Saved after the action, so the cleared times from the Delete case are
                    // persisted.
                    SaveFileExportInfo(fileExportInfo);

                    try
                    {
                        var item = new TaskRunLogItem
                        {
                            TaskId = FileExport.Id,
                            TaskType = TaskType.FileExport,
                            DateTime = DateTime.UtcNow
                        };

                        item.SetMetaData("attachments", filesToAttach);
                        item.SetMetaData("message_count", sentMessages);

                        new TaskRunLogsHelper(Tenant.TenantUid, item.TaskType, item.TaskId, true) { LogItems = { item } }.WriteToDisk();

                        // Queued for the tenant with a Unix timestamp. A failure here is caught by
                        // the same handler as the run-log write.
                        RunLogApiRequest.AddToQueue(Tenant.TenantUid, TaskType.FileExport,
                            new RunLogApiRequest.Item()
                            { Id = FileExport.Id, TimeStamp = DateTime.UtcNow.ToUnixTimeStamp() });
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e, $"Exception occured during ImportExport logging [export] [success]");
                        VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "FileExport",
                            $"An error occurred while sending message(s) for file export '{FileExport.Name}' ({FileExport.Id}).",
                            e.Message + "|" + e.InnerException?.Message);
                    }
                }
                else
                {
                    // errorMessage is the text from the last send attempt.
                    VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "FileExport", $"An error occurred while sending message(s) for file export '{FileExport.Name}' ({FileExport.Id}).", errorMessage);
                }
            }
            else
            {
                // With no matching files nothing is saved, so entries pruned above stay on disk
                // until a pass that does save.
                Log("No mail is sent, because the file export will only run if there are files to send.");
            }
        }

        /// <summary>
        /// Makes up to five attempts, each with a new SmtpClient that is disposed in finally. After
        /// failure n (1 to 4) it sleeps n*10 s, so 10, 20, 30 and 40 s, or 100 s in all, blocking
        /// this thread. The fifth failure returns false with that exception's message. On success
        /// errorMessage is set to the empty string.
        /// </summary>
        private bool SendMessage(OrillaVesselServerConfigurationTenantMailbox mailbox, MailMessage message, out string errorMessage)
        {
            Log("Sending message.");

            var retryCount = 0;

            while (true)
            {
                SmtpClient smtpClient = null;

                try
                {
                    smtpClient = GetSmtpClient(mailbox);

                    smtpClient.Send(message);

                    Log("Message sent successfully.");

                    errorMessage = "";

                    return true;
                }
                catch (Exception ex)
                {
                    Log("Unable to send message: {0}", ex.Message);

                    ++retryCount;

                    if (retryCount < 5)
                    {
                        var delaySeconds = retryCount*10;

                        Log("Retrying in {0} seconds...", delaySeconds);

                        Thread.Sleep(delaySeconds*1000);
                    }
                    else
                    {
                        Log("Could not send message, maximum number of retries reached.");

                        errorMessage = ex.Message;

                        return false;
                    }
                }
                finally
                {
                    if (smtpClient != null)
                        smtpClient.Dispose();
                }
            }
        }

        private SmtpClient GetSmtpClient(OrillaVesselServerConfigurationTenantMailbox mailbox)
        {
            Log("Creating SMTP client.");

            // Connects to this machine's own host name on the tenant's configured port,
            // authenticating as the mailbox's primary account. Any SecurityType other than 0 turns
            // on SSL.
            var smtpClient = new SmtpClient(Dns.GetHostName(), (int)Tenant.ServerSettings.VesselServer.SmtpServer.Port)
            {
                EnableSsl = Tenant.ServerSettings.VesselServer.SmtpServer.SecurityType != 0,
                Credentials = new NetworkCredential(mailbox.PrimaryAccount, mailbox.Password),
            };

            // The log line shows EncryptedPassword, not the Password used for the credential.
            Log(
                "Created SMTP client [host: {0}, port: {1}, SSL: {2}, user: {3}, password: {4} (encrypted for logging)].",
                smtpClient.Host,
                smtpClient.Port,
                smtpClient.EnableSsl,
                mailbox.PrimaryAccount,
                mailbox.EncryptedPassword);

            return smtpClient;
        }

        /// <summary>
        /// A missing state file marks the first run. A file that cannot be read or parsed yields a
        /// fresh FileExportInfo with FirstRun false, so every file counts as changed but no dry run
        /// is triggered. A parsed file keeps its stored FirstRun.
        /// </summary>
        private FileExportInfo LoadFileExportInfo()
        {
            var fileExportInfoPath = GetFileExportInfoPath();

            var fileExportInfo = new FileExportInfo();

            if (File.Exists(fileExportInfoPath))
            {
                try
                {
                    fileExportInfo = SerializationHelpers.FromJson<FileExportInfo>(File.ReadAllText(fileExportInfoPath));
                }
                catch (Exception)
                {
                    fileExportInfo = null;
                }

                if (fileExportInfo == null)
                    fileExportInfo = new FileExportInfo();
            }
            else
            {
                fileExportInfo.FirstRun = true;
            }

            return fileExportInfo;
        }

        /// <summary>
        /// Makes up to 10 attempts with a 300 ms pause after each failure, including the last,
        /// about 3 s in all. A final failure is logged, not thrown.
        /// </summary>
        private void SaveFileExportInfo(FileExportInfo fileExportInfo)
        {
            for (var i = 1; i <= 10; i++)
            {
                if (SerializationHelpers.ToJsonFile(fileExportInfo, GetFileExportInfoPath(), true))
                    return;

                Log("Unable to save export file {0} attempt {1}.", GetFileExportInfoPath(), i);

                Thread.Sleep(300);
            }

            Log("Unable to save export file {0}.", GetFileExportInfoPath());
        }

        private string GetFileExportInfoPath()
        {
            var tenantRootFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantRootFolder(Tenant.TenantUid);

            // Builds <tenant root>/file_exports/<Id>.json. ChangeExtension replaces anything after
            // the last dot of Id, so an Id of 'a.b' gives 'a.json'.
            return Path.Combine(Path.Combine(tenantRootFolder, "file_exports"), Path.ChangeExtension(FileExport.Id, ".json"));
        }

        #endregion
    }
}
