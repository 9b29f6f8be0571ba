/*
 * Keeps database message rows in step with message files appearing in and vanishing from tenant
 * inbox folders on disk. OnFileCreated resolves the file's tenant and mailbox from the
 * configuration and adds a row to the user's INBOX. PreserveFiledCopies runs before a POP3 delete:
 * it copies the file into the user's IMAP folder and marks rows filed elsewhere as IMAP rows.
 * OnFileDeleted then removes the remaining inbox rows that sit in INBOX or Trash. The shared
 * filter is RowsForInboxFile, which only returns rows still marked with the Inbox machine folder.
 */
using AsyncSocketHandlerLib.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Vessel.Server.Imap.Enums;
using GaldaTro.Orilla.Vessel.Server.Imap.MailboxHelper;
using GaldaTro.Orilla.Vessel.Server.Imap.Models;
using Ninject;

namespace GaldaTro.Orilla.Vessel.Server.Imap.Helpers
{
    public class ImapHelper
    {
        public const string InboxFolder = "INBOX";

        private readonly AutoLoadedOrillaVesselServerConfiguration _configuration;
        private readonly ImapFolderHelper _imapFolderHelper;
        private readonly IMailboxHelper _mailboxes;
        private readonly IServiceLogger _serviceLogger;
        /// <summary>
        /// OnFileCreated ignores every other file type.
        /// </summary>
        private readonly OrillaFileType[] _validFileTypes;

        /// <summary>
        /// Creates the helper. It indexes only messages whose .msg file is present, announced by
        /// their manifest or by the .msg file itself.
        /// </summary>
        [Inject]
        public ImapHelper(AutoLoadedOrillaVesselServerConfiguration configuration, ImapFolderHelper imapFolderHelper, IMailboxHelper mailboxes, IServiceLogger serviceLogger)
        {
            _configuration = configuration;
            _imapFolderHelper = imapFolderHelper;
            _mailboxes = mailboxes;
            _serviceLogger = serviceLogger;
            _validFileTypes = new[] { OrillaFileType.MessageFileManifestThatHasMsg, OrillaFileType.MessageFile };
        }

        public static int GetFileSize(string filePath)
        {
            var fileInfo = new FileInfo(filePath);
            // Returns -1 when the file is missing.
            return fileInfo.Exists ? (int)fileInfo.Length : -1;
        }

        public void AddMessageFromFile(string filePath, string fileName, long mailboxId, int folderId)
        {
            var headers = MessageHeaders.Read(filePath);

            // A message with no parseable Date header gets the current UTC time for both dates.
            var internalDate = headers.Date ?? DateTime.UtcNow;

            var message = new MailMessage
            {
                MailboxUid = mailboxId,
                FolderId = folderId,
                FileName = fileName,
                Size = GetFileSize(filePath),
                HeaderSubject = headers.Subject,
                HeaderBcc = headers.Bcc,
                HeaderCc = headers.Cc,
                HeaderDate = internalDate,
                InternalDate = internalDate,
                HeaderTo = headers.To,
                HeaderFrom = headers.From,
                HeaderMessageId = headers.MessageId
            };

            // New rows are always marked as inbox-backed. RowsForInboxFile later uses this mark to
            // find them.
            message.SetMachineFolder(ImapMachineFolder.Inbox);

            _mailboxes.InsertOrUpdateMailMessage(message).Wait();
        }

        public void OnFileCreated(string filePath)
        {
            var fileInfo = new FileInfo(filePath);

            VesselFolderType folderType = default;
            OrillaFileType fileType = default;
            OrillaVesselServerConfigurationTenant tenant = default;
            OrillaFileSystemHelpers.GetOrillaVesselFileAndFolderTypeByFilePath(fileInfo.FullName, _configuration, out folderType, out fileType, out tenant);

            // Example: "abc.eml.manifest.json" gives the stored name "abc". Its message path
            // "…\abc.eml" is produced by stripping ".manifest.json" further down.
            if (!_validFileTypes.Contains(fileType)) return; // we only care about messages

            Log($"OnFileCreated - Valid FileType [{fileType}]");

            // reduce the file name down to the database file name
            string storedFileName = ImapFolderHelper.GetFileNameForDatabase(fileInfo);

            if (folderType == VesselFolderType.EnabledTenantInboxKnown)
            {
                // Insertion needs three things: the file's directory matches a configured mailbox
                // inbox, and no row with this stored name exists yet. Otherwise the log line below
                // is written instead.
                if (fileInfo.Directory != null
                    && _configuration.FindMailboxByInboxFolderName(fileInfo.Directory.Name, out var mailbox)
                    && !_mailboxes.HasMailMessage(storedFileName, mailbox.MailboxUid).Result)
                {
                    var user = new ImapUser(tenant, mailbox);
                    // Creates INBOX if the user does not have it yet.
                    var inbox = _imapFolderHelper.GetOrAddParentFolder(user, InboxFolder).Result;

                    AddMessageFromFile(fileInfo.FullName.Replace(".manifest.json", ""), storedFileName, mailbox.MailboxUid, inbox.MailFolder.Id);
                    return;
                }

                Log($"Couldn't complete inserting, message likely already exists: {storedFileName}");
            }
        }

        /// <summary>
        /// before the POP3 delete removes an inbox file, gives the rows that have been filed into other IMAP folders their own copy of the file
        /// </summary>
        public bool PreserveFiledCopies(string messageFilePath)
        {
            try
            {
                // Files outside a known tenant inbox have nothing to preserve, so the delete may
                // go ahead.
                if (!TryResolveInboxFile(messageFilePath, out var user, out var fileName))
                    return true;

                var rows = RowsForInboxFile(user, fileName);
                var structure = _imapFolderHelper.GetUserFolderStructure(user).Result;
                var droppedFolderIds = DroppedFolderIds(structure);
                // Rows in INBOX or Trash are left out, because OnFileDeleted removes those anyway.
                var filedCopies = rows.Where(m => !droppedFolderIds.Contains(m.FolderId)).ToList();

                if (filedCopies.Count == 0)
                    return true;

                // The copy goes to "<imap folder>\<stored name>.eml". An existing file there is
                // reused rather than overwritten.
                string targetFile = user.GetImapFolder() + "\\" + fileName + ".eml";

                if (!File.Exists(targetFile))
                {
                    FrameworkClasses.Helpers.FileSystemHelpers.ForciblyPrepareTargetFilePath(targetFile, true);
                    File.Copy(messageFilePath, targetFile, false);
                }

                // Changing the mark takes these rows out of RowsForInboxFile, so a later
                // OnFileDeleted no longer touches them.
                foreach (var message in filedCopies)
                    message.SetMachineFolder(ImapMachineFolder.Imap);

                _mailboxes.InsertOrUpdateMailMessages(filedCopies).Wait();

                Log($"Gave {filedCopies.Count} filed IMAP copy/copies of {fileName} their own file before the POP3 delete");

                return true;
            }
            catch (Exception exception)
            {
                // A false result tells the caller not to delete the inbox file.
                _serviceLogger.LogException(exception, $"ImapHelper | Could not preserve the IMAP copies of {messageFilePath}; the POP3 delete is refused");

                return false;
            }
        }

        public void OnFileDeleted(string filePath)
        {
            // Example: "…\abc.eml.manifest.json" becomes "…\abc.eml". The comparison ignores case.
            var logitude = filePath.EndsWith(".manifest.json", StringComparison.OrdinalIgnoreCase) ? filePath.Substring(0, filePath.Length - ".manifest.json".Length) : filePath; // a callback may pass the manifest file itself, the message file is resolved from it

            if (!TryResolveInboxFile(logitude, out var user, out string fileName))
                return;

            Log($"OnFileDeleted - {fileName}");

            // only rows in INBOX and Trash are deleted, rows filed into any other folder are spared
            var structure = _imapFolderHelper.GetUserFolderStructure(user).Result;
            var droppedFolderIds = DroppedFolderIds(structure);

            // Only rows still marked Inbox and filed in INBOX or Trash are deleted.
            foreach (var message in RowsForInboxFile(user, fileName)
                .Where(m => droppedFolderIds.Contains(m.FolderId)))
            {
                _mailboxes.DeleteMessage(user, message.Id).Wait();
            }
        }

        private bool TryResolveInboxFile(string messageFilePath, out ImapUser user, out string fileName)
        {
            user = null;
            fileName = null;

            var fileInfo = new FileInfo(messageFilePath);

            VesselFolderType folderType = default;
            OrillaVesselServerConfigurationTenant tenant = default;
            OrillaFileType fileType = default;
            OrillaFileSystemHelpers.GetOrillaVesselFileAndFolderTypeByFilePath(fileInfo.FullName, _configuration, out folderType, out fileType, out tenant);

            // Fails unless the path lies in a known enabled tenant inbox whose directory name maps
            // to a configured mailbox.
            if (folderType != VesselFolderType.EnabledTenantInboxKnown || fileInfo.Directory == null
                || !_configuration.FindMailboxByInboxFolderName(fileInfo.Directory.Name, out var mailbox))
                return false;

            user = new ImapUser(tenant, mailbox);
            fileName = ImapFolderHelper.GetFileNameForDatabase(fileInfo);

            return true;
        }

        private List<MailMessage> RowsForInboxFile(ImapUser user, string fileName)
        {
            // Blocks on the async call, then keeps rows of this mailbox that are still marked as
            // inbox-backed.
            return _mailboxes.GetMailMessages(user, fileName).Result
                .Where(m => m.MailboxUid == user.MailboxUid && m.GetMachineFolder() == ImapMachineFolder.Inbox)
                .ToList();
        }

        /// <summary>
        /// A folder missing from the structure adds no id. With neither folder present, no row
        /// counts as dropped.
        /// </summary>
        private static HashSet<int> DroppedFolderIds(FolderStructure structure)
        {
            var folderIds = new HashSet<int>();

            if (structure.TryGetByPath(InboxFolder, out var inbox))
                folderIds.Add(inbox.MailFolder.Id);

            if (structure.TryGetByPath("Trash", out var trash))
                folderIds.Add(trash.MailFolder.Id);

            return folderIds;
        }

        protected void Log(string message)
        {
            _serviceLogger.LogThreadInfoMessage("ImapHelper | " + message);
        }
    }
}
