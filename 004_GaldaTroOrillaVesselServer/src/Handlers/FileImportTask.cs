/*
 * Runs one configured mail-to-folder import as a long-lived loop: each pass logs into the tenant's
 * POP3 mailbox for the import's recipient address and picks messages by subject and sender. For
 * each picked message it saves the attachments into its own temp folder, moves files matching the
 * mask into the target directory and can run a post-import command. Which Message-IDs were already
 * seen and handled is kept in one JSON file per import, loaded at the start of a pass and saved
 * after the POP3 session ends. Execute is meant to own a thread and loops until the shared wait
 * handle is signalled. It waits the configured interval after a clean pass and one second after a
 * message failure.
 */
using AsyncSocketHandlerLib.Logging;

using FrameworkClasses.Helpers;

using LumiSoft.Net.POP3.Client;

using MimeKit;

using GaldaTro.Orilla.Common;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.Statistics;
using GaldaTro.Orilla.Vessel.Server.Helpers;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading;

namespace GaldaTro.Orilla.Vessel.Server.Handlers;

public class FileImportTask
{
    /// <summary>
    /// Milliseconds handed to WaitForExit for the post-import command: 600000 ms is ten minutes.
    /// </summary>
    private const int ProcessExitTimeOut = 600000;

    /// <summary>
    /// Per POP3 server locking object to prevent concurrent POP3 connections. See mantis #8496.
    /// </summary>
    public static readonly ConcurrentDictionary<string, object> RecipientAddressLocks = new();

    private IServiceLogger Logger { get; set; }

    private OrillaVesselServerConfigurationTenant Tenant { get; set; }

    private OrillaVesselServerConfigurationTenantFileImport FileImport { get; set; }

    /// <summary>
    /// Signalled from outside to stop the loop; Execute also uses its timed WaitOne as the pause
    /// between passes.
    /// </summary>
    private ManualResetEvent FileImportWaitHandle { get; set; }

    public FileImportTask(
        IServiceLogger logger,
        OrillaVesselServerConfigurationTenant tenant,
        OrillaVesselServerConfigurationTenantFileImport fileImport,
        ManualResetEvent fileImportWaitHandle)
    {
        Logger = logger;
        Tenant = tenant;
        FileImport = fileImport;
        FileImportWaitHandle = fileImportWaitHandle;
    }

    /// <summary>
    /// The Conditional attribute removes calls and their argument evaluation from non-DEBUG builds.
    /// </summary>
    [Conditional("DEBUG")]
    private void DebugLog(string format, params object[] args)
    {
        Log(format, args);
    }

    private void Log(string format, params object[] args)
    {
        // Each line is prefixed with the import Id, so output from import threads running side by
        // side can be told apart.
        Logger.LogThreadInfoMessage($"FileImportTask | {FileImport.Id} | {string.Format(format, args)}");
    }

    public void Execute()
    {
        Log("Started thread for file import {0} ('{1}') of tenant {2}.", FileImport.Id, FileImport.Name, Tenant.TenantUid);

        var error = false;

        bool exitFlag;

        do
        {
            // Reset on every pass, so one failed message only shortens the wait after that pass.
            error = false;

            try
            {
                var fileImportInfo = LoadFileImportInfo();
                // A file that yields null, or one with no message list, is replaced by an empty
                // state, so every message on the server is evaluated again.
                if (fileImportInfo == null || fileImportInfo.MessageInfos == null)
                {
                    Log("fileImportInfo was null, creating a new one");
                    fileImportInfo = new FileImportInfo();
                }

                var pop3ServerSettings = Tenant.ServerSettings.VesselServer.Pop3Server;
                // The primary account is matched to the recipient address ignoring case;
                // SingleOrDefault throws when two mailboxes match, which, like the throw below,
                // ends the pass in the outer catch.
                var mailbox = Tenant.Mailboxes.SingleOrDefault(m => string.Equals(m.PrimaryAccount, FileImport.RecipientAddress, StringComparison.CurrentCultureIgnoreCase));
                if (mailbox is null)
                {
                    throw new InvalidOperationException("Unable to retrieve messages from POP3 server, because no mailbox was found for the recipient address.");
                }

                // GetOrAdd gives every task with the same recipient string the same lock object;
                // the whole POP3 session, with all downloads, moves and commands, runs while it is
                // held.
                lock (RecipientAddressLocks.GetOrAdd(FileImport.RecipientAddress, _ => new object()))
                {
                    using var pop3Client = new POP3_Client();

                    Log("Connecting to POP3 server.");

                    // When the POP3 server is soft-disabled, the mailbox's internal password is
                    // used instead of its regular one.
                    var password = Tenant.ServerSettings.VesselServer.Pop3Server.SoftDisabled ? mailbox.InternalPassword : mailbox.Password;
                    // The host is this machine's own DNS host name; only port and security type
                    // come from settings, and any nonzero SecurityType turns on the
                    // secure-connection flag.
                    pop3Client.Connect(System.Net.Dns.GetHostName(), (int)pop3ServerSettings.Port, pop3ServerSettings.SecurityType != 0U);
                    pop3Client.Login(mailbox.PrimaryAccount, password);

                    Log("Connected to POP3 server.");
                    var messageCount = pop3Client.Messages.Count;

                    Log("Found {0} message(s).", messageCount);
                    var numberOfMatches = 0;
                    // Messages are visited by index in server order; per-message failures are
                    // caught inside the loop, so the session goes on with the next one.
                    for (var i = 0; i < messageCount; i++)
                    {
                        string taskTempFolder = null;
                        try
                        {
                            var clientMessage = pop3Client.Messages[i];
                            Log("Download message header for message {0}", i + 1);

                            // Only headers are fetched here; the full message is downloaded later,
                            // and only for messages that pass both filters.
                            GetHeaderInfoFromMail(clientMessage, out var messageId, out var subject, out var from);

                            Log("Downloaded message header for message {0}.", messageId);

                            // Message-ID is the key into the persisted state; a new ID is recorded
                            // as unmatched and unprocessed before any filter runs, so non-matching
                            // messages are remembered too.
                            var messageInfo = fileImportInfo.MessageInfos.SingleOrDefault(s => s.MessageId == messageId);

                            if (messageInfo is null)
                            {
                                messageInfo = new FileImportMessageInfo
                                {
                                    MessageId = messageId,
                                    IsMatch = false,
                                    Processed = false
                                };
                                fileImportInfo.MessageInfos.Add(messageInfo);
                            }

                            // Skipping processed IDs is what keeps a message left on the server
                            // (DeleteWhenProcessed false) from being imported again on every pass.
                            if (messageInfo.Processed)
                            {
                                continue;
                            }

                            // Subject "*" accepts any subject; otherwise the match is exact and
                            // case-sensitive, so "Report" does not match "report".
                            if (!string.Equals(FileImport.Subject, "*") && subject != FileImport.Subject)
                            {
                                continue;
                            }

                            // A missing or malformed From header throws here. The per-message
                            // catch then skips this message for this pass, and later messages
                            // are still handled.
                            var senderMailAddress = new MailAddress(from);
                            // Only the address part of From is compared, without display name and
                            // ignoring case.
                            if (!string.Equals(senderMailAddress.Address, FileImport.SenderAddress, StringComparison.CurrentCultureIgnoreCase))
                            {
                                continue;
                            }

                            numberOfMatches++;

                            messageInfo.IsMatch = true;

                            var allAttachments = new List<MimeKit.MimePart>();
                            // A unique temp path under the tenant's temporary folder; ImportFiles
                            // creates it, and it is removed after the move or in the catch below.
                            taskTempFolder = FileSystemHelpers.GetTempFileName(OrillaFileSystemHelpers.GetOrillaVesselTenantTemporaryFolder(Tenant.TenantUid));

                            Log("Processing message {0}. Retrieving complete message.", messageId);

                            GetAttachmentsFromMail(clientMessage, allAttachments);

                            var attachments = new List<string>();

                            // Move all imported files to a temporary folder, to get a list
                            // of all imported file names
                            ImportFiles(allAttachments, taskTempFolder);

                            // Move all imported files to their final location and prepare reportinginformation
                            if (string.IsNullOrEmpty(FileImport.Username))
                            {
                                // Without a Username the move runs under the process's own
                                // account.
                                attachments = MoveFiles(taskTempFolder);
                            }
                            else
                            {
                                // The shared impersonation lock lets only one task impersonate at
                                // a time; the import's credentials apply only inside the using
                                // block.
                                lock (NetworkCredentialsImpersonator.ImpersonationLock)
                                {
                                    using (new NetworkCredentialsImpersonator(FileImport.Domain, FileImport.Username, FileImport.Password))
                                    {
                                        attachments = MoveFiles(taskTempFolder);
                                    }
                                }
                            }

                            // Do a file operation (command) after imort when required
                            if (!string.IsNullOrWhiteSpace(FileImport.PostImportCommand))
                            {
                                // Runs once per matched message, after its files are moved; its
                                // own errors are logged and swallowed inside
                                // ExecuteFileImportCommand.
                                ExecuteFileImportCommand(FileImport.PostImportCommand);
                            }

                            // Now we're done... the import was successful... finally cleanup the temporary data
                            FileSystemHelpers.ForciblyDeleteDirectory(taskTempFolder);

                            if (FileImport.DeleteWhenProcessed)
                            {
                                Log("Deleting message from POP3 server.");
                                // Only marks the message; under POP3 a marked message is removed
                                // when the session is closed with QUIT.
                                clientMessage.MarkForDeletion();
                                Log("Deleted message from POP3 server.");
                            }

                            // Set only after every step above succeeded; it reaches disk through
                            // SaveFileImportInfo after the loop, so if the pass ends in the outer
                            // catch the flag is lost and the message is handled again if still on
                            // the server.
                            messageInfo.Processed = true;

                            Log("Processed message successfully.");

                            // Example: one file gives "successfully saved 1 file.", three give
                            // "successfully saved 3 files.".
                            VesselServerStatus.Instance.AddMessage(
                                    MessageLevel.Information,
                                    "FileImport",
                                    string.Format("Handled message for file import '{0}' ({1}): successfully saved {2} file{3}.",
                                    FileImport.Name,
                                    FileImport.Id,
                                    attachments.Count,
                                    attachments.Count == 1 ? "" : "s"));
                            // Run-log writing has its own catch, so a logging failure neither sets
                            // error nor undoes Processed.
                            try
                            {
                                var tr = new TaskRunLogItem
                                {
                                    TaskId = FileImport.Id.ToString(),
                                    TaskType = Common.Enums.TaskType.FileImport,
                                    DateTime = DateTime.UtcNow
                                };
                                tr.SetMetaData("attachments", attachments);

                                var trlh = new TaskRunLogsHelper(
                                   Tenant.TenantUid,
                                   tr.TaskType,
                                   tr.TaskId)
                                {
                                    LogItems = { tr }
                                };
                                trlh.WriteToDisk();

                                RunLogApiRequest.AddToQueue(Tenant.TenantUid,
                                        Common.Enums.TaskType.FileImport,
                                        new RunLogApiRequest.Item
                                        {
                                            Id = FileImport.Id.ToString(),
                                            TimeStamp = HelperExtensions.ToUnixTimeStamp(DateTime.UtcNow)
                                        });
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException(ex, "Exception occured during ImportExport logging [import] [success]");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log("Messagehandling failed. Exception {0}", ex.Message);
                            // Makes the next wait one second instead of the full interval, so the
                            // failed message is retried soon.
                            error = true;
                            // taskTempFolder is still null when the failure came before the
                            // filters passed, so cleanup only runs for messages that got a temp
                            // path.
                            if (taskTempFolder != null && Directory.Exists(taskTempFolder))
                            {
                                try
                                {
                                    FileSystemHelpers.ForciblyDeleteDirectory(taskTempFolder);
                                }
                                catch (Exception dex)
                                {
                                    Logger.LogException(dex, "Exception occured during cleanup of the temporary folder.");
                                }
                            }
                            // A failing message is skipped for this pass. It is retried on the
                            // next pass, which comes after the short one-second retry delay.
                            continue;
                        }
                    }

                    Log("Disconnecting client from POP3 server.");
                    try
                    {
                        // Disconnecting inside the lock means the next task for this address
                        // connects only after this session is closed.
                        pop3Client.Disconnect();
                    }
                    catch (Exception ex)
                    {
                        // To handle an exception when the server left the connection forcibly.
                        if (ex.Message != "Unable to read data from the transport connection: An existing connection was forcibly closed by the remote host.")
                        {
                            // Only the forced-close message text is ignored; any other disconnect
                            // error is logged, and neither one fails the pass.
                            Logger.LogException(ex, "Exception occured during disconnect of pop3 client.");
                        }
                    }

                    Log("Disconnected client from POP3 server.");
                }

                // Saved after the lock is released and only when the pass got this far; failed
                // messages are stored with Processed still false.
                SaveFileImportInfo(fileImportInfo);
            }
            catch (Exception ex)
            {
                // Reached for a missing mailbox, connect or login failures and state load or save
                // errors; error stays false here, so the next pass waits the full interval.
                var errormsg = string.Format("An error occurred while handling file import '{0}' ({1}).", FileImport.Name, FileImport.Id);
                VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "FileImport", errormsg, ex.Message);
                Logger.LogException(ex, errormsg);

                try
                {
                    // Unlike the success path, a failure is written only to the run log on disk
                    // and is not queued through RunLogApiRequest.
                    var exceptionResult = new TaskRunLogItem
                    {
                        TaskId = FileImport.Id.ToString(),
                        TaskType = Common.Enums.TaskType.FileImport,
                        DateTime = DateTime.UtcNow,
                        Exception = ex.Message
                    };

                    var trlh = new TaskRunLogsHelper(
                        Tenant.TenantUid,
                        exceptionResult.TaskType,
                        exceptionResult.TaskId)
                    {
                        LogItems = { exceptionResult }
                    };
                    trlh.WriteToDisk();
                }
                catch (Exception lex)
                {
                    Logger.LogException(lex, "Exception occured during ImportExport logging [import] [exception]");
                }
            }

            exitFlag = false;
            if (error)
            {
                // WaitOne returns true when the stop handle is signalled, which ends the loop; a
                // timeout returns false and starts another pass.
                exitFlag = FileImportWaitHandle.WaitOne(1000);
            }
            else
            {
                // Example: IntervalSeconds 300 gives a 300000 ms wait.
                exitFlag = FileImportWaitHandle.WaitOne((int)FileImport.IntervalSeconds * 1000);
            }
        } while (!exitFlag);

        Log("The thread has received a stop signal.");

        Log("Finished thread for file import {0} ('{1}') of tenant {2}.", FileImport.Id, FileImport.Name, Tenant.TenantUid);
    }

    /// <summary>
    /// Downloads the full message into memory, parses it with MimeKit and appends to allAttachments
    /// both the parts MimeKit lists as attachments and any body leaf part that carries a file name.
    /// </summary>
    private static void GetAttachmentsFromMail(POP3_ClientMessage mail, List<MimeKit.MimePart> allAttachments)
    {
        using var stream = new MemoryStream();

        mail.MessageToStream(stream);
        // The stream must be rewound after writing, or the parser would start at its end and read
        // nothing.
        stream.Seek(0, SeekOrigin.Begin);

        var message = new MimeParser(stream).ParseMessage();

        // Get attachment parts, which are those appended at the end that contain explicit file names.
        var attachmentParts = message.Attachments.OfType<MimeKit.MimePart>().ToArray();

        // Get additional attachments that are in the message body and that were not appended at the end.
        var additionalAttachments = message.BodyParts
            .OfType<MimeKit.MimePart>()
            .Where(mimePart => !string.IsNullOrWhiteSpace(mimePart.FileName))
            .ToArray();

        allAttachments.AddRange(attachmentParts);
        allAttachments.AddRange(additionalAttachments);

        stream.Close();
    }

    /// <summary>
    /// Fetches only the header block and reads Message-ID, Subject and From; a header missing from
    /// the message yields null from the header indexer, replacing the empty-string defaults.
    /// </summary>
    private static void GetHeaderInfoFromMail(POP3_ClientMessage mail, out string messageId, out string subject, out string from)
    {
        messageId = string.Empty;
        subject = string.Empty;
        from = string.Empty;

        using var stream = new MemoryStream();

        mail.HeaderToStream(stream);
        stream.Seek(0, SeekOrigin.Begin);

        var message = new MimeParser(stream).ParseHeaders();

        messageId = message[HeaderId.MessageId];
        subject = message[HeaderId.Subject];
        from = message[HeaderId.From];

        stream.Close();
    }

    /// <summary>
    /// The post-import command runs even when there are no attachments. It runs after the files
    /// are moved to their destination.
    /// </summary>
    private void ImportFiles(List<MimeKit.MimePart> allAttachments, string TempDirectory)
    {
        // Created even when there are no attachments, so MoveFiles can list the folder without
        // failing and simply finds no files.
        if (!Directory.Exists(TempDirectory))
        {
            Log("Creating temporary directory {0}.", TempDirectory);
            Directory.CreateDirectory(TempDirectory);
        }

        if (allAttachments.Any())
        {
            Log("Message has {0} attachment(s).", allAttachments.Count);
            // Any SaveAttachment failure propagates out and fails the whole message.
            foreach (var attachment in allAttachments)
            {
                SaveAttachment(attachment, TempDirectory);
            }
        }
        else
        {
            Log("Message has no attachments, no files to import.");
        }
    }

    /// <summary>
    /// Lists only the top level of the temp folder with FileMask and moves each match into
    /// FileImport.Directory under the same name, returning those names for the status message and
    /// run log; files not matching the mask are deleted with the temp folder.
    /// </summary>
    private List<string> MoveFiles(string taskTempFolder)
    {
        // We need to return the names of the imported files for reporting.
        var resultAttachmentList = new List<string>();

        // For now emtpy mask converted to '*.*'
        if (string.IsNullOrWhiteSpace(FileImport.FileMask))
        {
            // The default is written back to the shared configuration object, so it also applies
            // on later passes.
            FileImport.FileMask = "*.*";
        }

        var filesInDirectory = Directory.GetFiles(taskTempFolder, FileImport.FileMask);

        Log("Message has {0} attachment(s) matching mask {1}.", filesInDirectory.Length, FileImport.FileMask);

        foreach (var filepath in filesInDirectory)
        {
            // Get the source path
            var fi = new FileInfo(filepath);
            var filename = fi.Name;

            // Prepare destination path
            var destination = Path.Combine(FileImport.Directory, filename);

            Log("Moving {0} to {1}", filepath, destination);
            FileSystemHelpers.ForciblyMoveFile(filepath, destination, false);

            resultAttachmentList.Add(filename);
        }

        return resultAttachmentList;
    }

    private FileImportInfo LoadFileImportInfo()
    {
        var path = GetFileImportInfoPath();
        if (!File.Exists(path))
        {
            // A missing file means nothing has been seen yet, so every message on the server is
            // evaluated.
            return new FileImportInfo();
        }

        return File.ReadAllText(path).FromJson<FileImportInfo>();
    }

    private void SaveFileImportInfo(FileImportInfo fileImportInfo)
    {
        fileImportInfo.ToJsonFile(GetFileImportInfoPath());
    }

    private string GetFileImportInfoPath()
    {
        // Example: Id 42 gives <tenant root>/file_imports/42.json.
        return Path.Combine(Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantRootFolder(Tenant.TenantUid), "file_imports"), Path.ChangeExtension(FileImport.Id.ToString(), "json"));
    }

    /// <summary>
    /// Writes one MIME part's decoded content into directory; the reported name is sanitized with a
    /// random fallback, the fallback is also used when the combined path lands outside directory,
    /// and File.Create overwrites an existing file of that name.
    /// </summary>
    private void SaveAttachment(MimeKit.MimePart attachment, string directory)
    {
        string fileName = attachment.FileName;

        Log("Saving attachment {0} to directory {1}.", fileName, directory);

        // Build a safe fallback name in case the attachment reported name is missing, traversal-laden, or otherwise unusable.
        var fallbackFileName = $"attachment_{Path.GetRandomFileName().Replace(".", string.Empty)}";

        // Keep only the plain file name from the attachment metadata to prevent path traversal (CWE-22 / CWE-23).
        var safeFileName = FileSystemHelpers.SanitizeUntrustedFileName(fileName, fallbackFileName);
        // Ordinal comparison, so even a case-only change made by the sanitizer gets logged.
        if (!string.Equals(safeFileName, fileName, StringComparison.Ordinal))
        {
            Log("Attachment name {0} is not a plain file name, saving it as {1} instead.", fileName, safeFileName);
        }

        // Resolve the final path against the (already trusted) directory and verify it stays within it.
        var file = Path.Combine(directory, safeFileName);
        if (!FileSystemHelpers.PathIsInsideDirectory(file, directory))
        {
            Log("Attachment path {0} resolves outside directory {1}, saving it as {2} instead.", file, directory, fallbackFileName);
            file = Path.Combine(directory, fallbackFileName);
        }

        Log("File path: {0}", file);

        if (File.Exists(file))
        {
            Log("The file already exists on disk and will be overwritten.");
        }

        try
        {
            using (var stream = File.Create(file))
            {
                // DecodeTo reverses the transfer encoding, such as base64, so the file gets the
                // raw bytes.
                attachment.Content.DecodeTo(stream);
            }

            Log("Saved attachment successfully.");
        }
        catch (Exception ex)
        {
            // A failed save is logged and rethrown, so the message is not marked processed and
            // is retried on a later pass.
            Logger.LogException(ex, "An error occurred while saving the attachment.");
            throw;
        }
    }

    /// <summary>
    /// Runs the command through cmd.exe /c wrapped in quotes and waits up to ProcessExitTimeOut; on
    /// timeout the process is not stopped, and exceptions are logged and swallowed, so the message
    /// still counts as processed.
    /// </summary>
    private void ExecuteFileImportCommand(string fileImportCommand)
    {
        Log("Executing post import command: {0}", fileImportCommand);

        try
        {
            var process = new Process();
            var startInfo = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "cmd.exe",
                Arguments = $"/c \"{fileImportCommand}\""
            };
            process.StartInfo = startInfo;
            process.Start();
            // WaitForExit returns false when no exit happens within 600000 ms; the exit code is
            // not read, so a command that exits with an error is still logged as successful.
            var successful = process.WaitForExit(ProcessExitTimeOut);

            if (successful)
            {
                Log("Executed post import command successfully.");
            }
            else
            {
                Log("A time-out occurred while waiting for the post import command to complete.");
            }
        }
        catch (Exception exc)
        {
            Logger.LogException(exc, "An error occurred while executing the post import command.");
        }
    }
}
