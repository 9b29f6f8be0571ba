/*
 * Manages a user's IMAP folder tree and the message rows filed in it through IMailboxHelper. Each
 * operation first loads a fresh FolderStructure from the mailbox's folders and checks paths
 * against it. It then writes through the helper and often re-reads the structure to confirm the
 * change. Nested paths are split on '/', and missing parents are created by GetOrAddParentFolder,
 * which calls back into AddFolder. Message copies are read in batches and duplicated into the
 * target folder.
 */
using Ninject;
using GaldaTro.Orilla.Vessel.Server.Handlers;
using GaldaTro.Orilla.Vessel.Server.Helpers;
using GaldaTro.Orilla.Vessel.Server.Imap.MailboxHelper;
using GaldaTro.Orilla.Vessel.Server.Imap.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GaldaTro.Orilla.Vessel.Server.Imap.Helpers
{
    public class ImapFolderHelper
    {
        /// <summary>
        /// Folders matched without regard to case. CopyMessages may create these on demand as a
        /// copy target.
        /// </summary>
        public static readonly ISet<string> ManagedFolders = new HashSet<string>(new[] { "INBOX", "SENT", "Drafts", "Junk", "Trash" }, StringComparer.OrdinalIgnoreCase);
        public const string TrashFolder = "Trash";

        private readonly IMailboxHelper _mailboxHelper;

        /// <summary>
        /// Caps how many message ids go into one GetMailMessages call.
        /// </summary>
        private const int _max_messages_per_query = 500;

        static readonly char[] CharsToTrim = new[] { '"', '\'', '/' };

        [Inject]
        public ImapFolderHelper(IMailboxHelper mailboxHelper)
        {
            _mailboxHelper = mailboxHelper;
        }

        /// <summary>
        /// Strips quotes, apostrophes and slashes from both ends, so "\"/Work/Sub/\"" becomes
        /// "Work/Sub".
        /// </summary>
        static string TrimPath(string path)
        {
            return path.TrimStart(CharsToTrim).TrimEnd(CharsToTrim);
        }

        /// <summary>
        /// Keeps the text before the first dot, so "abc.eml.manifest.json" becomes "abc". Substring
        /// throws when the name has no dot.
        /// </summary>
        public static string GetFileNameForDatabase(FileInfo fileInfo)
        {
            return fileInfo.Name.Substring(0, fileInfo.Name.IndexOf('.'));
        }

        /// <summary>
        /// The path is trimmed before the duplicate check, so "/Work" and "Work" count as the same
        /// folder.
        /// </summary>
        public async Task<int> AddFolder(ImapUser user, string fullPath)
        {
            var folderStructure = await GetUserFolderStructure(user).ConfigureAwait(false);

            fullPath = TrimPath(fullPath);

            if (folderStructure.ContainsItemByPath(fullPath))
                throw new Exception($"Folder already exists [{fullPath}]");

            string folderName = Path.GetFileName(fullPath);

            var folder = new MailFolder
            {
                MailboxUid = user.MailboxUid,
                Name = folderName,
                IsSubscribed = true
            };

            // For "A/B/C" the parent path is "A/B". GetOrAddParentFolder creates "A/B" when
            // missing, and its own AddFolder call creates "A" in turn, so a whole chain of folders
            // is built recursively.
            if (fullPath.Contains('/'))
            {
                string parentPath = fullPath.ReplaceLastOccurrence("/" + folderName, "");
                var parentFolder = await GetOrAddParentFolder(user, parentPath).ConfigureAwait(false);
                folder.ParentId = parentFolder.MailFolder.Id;
            }

            await _mailboxHelper.InsertOrUpdateMailFolder(folder).ConfigureAwait(false);

            // re-read the structure to verify that the folder was inserted and to return its id
            var inserted = await GetUserFolderStructure(user).ConfigureAwait(false);

            // The re-read is the only way this method learns the new folder's Id, which it
            // returns.
            if (!inserted.TryGetByPath(fullPath, out var item))
                throw new Exception($"Could not verify creation of folder [{fullPath}]");

            return item.MailFolder.Id;
        }

        public async Task RenameFolder(ImapUser user, string oldPath, string fullPath)
        {
            // rename covers both renaming a folder and moving it under a new parent, RENAME in IMAP means both

            var folderStructure = await GetUserFolderStructure(user).ConfigureAwait(false);

            oldPath = TrimPath(oldPath);
            fullPath = TrimPath(fullPath);

            if (!folderStructure.TryGetByPath(oldPath, out var oldFolderStructureItem))
                throw new Exception($"Folder you are trying to rename doesn't exists [{oldPath}]");

            if (folderStructure.ContainsItemByPath(fullPath))
                throw new Exception($"Folder already exists [{fullPath}]");


            string folderName = Path.GetFileName(fullPath);
            int? parentId = null;

            // A path without '/' leaves parentId null, which puts the folder at the root.
            if (fullPath.Contains('/')) // not going to the root
            {
                string parentPath = fullPath.ReplaceLastOccurrence("/" + folderName, "");

                // guard against moving a folder into itself or a descendant - that would create a cycle and orphan the whole subtree
                if (IsSameOrDescendantPath(oldPath, parentPath))
                    throw new Exception($"Cannot move folder [{oldPath}] into itself or one of its sub folders [{parentPath}]");

                var parentFolder = await GetOrAddParentFolder(user, parentPath).ConfigureAwait(false);
                parentId = parentFolder.MailFolder.Id;
            }

            // The existing row is changed in place, so its Id stays the same and child folders
            // keep pointing at it.
            var folder = oldFolderStructureItem.MailFolder;
            folder.Name = folderName;

            folder.ParentId = parentId; // null moves the folder to the root

            await _mailboxHelper.InsertOrUpdateMailFolder(folder).ConfigureAwait(false);
        }

        static bool IsSameOrDescendantPath(string folderPath, string path)
        {
            if (string.Equals(path, folderPath, StringComparison.CurrentCultureIgnoreCase)) return true;

            // The "/" suffix stops a sibling such as "Archive2" from counting as a child of
            // "Archive".
            return path.StartsWith(folderPath + "/", StringComparison.CurrentCultureIgnoreCase);
        }

        public async Task DeleteFolder(ImapUser user, string fullPath)
        {
            var folderStructure = await GetUserFolderStructure(user).ConfigureAwait(false);

            fullPath = TrimPath(fullPath);

            if (!folderStructure.TryGetByPath(fullPath, out var item))
                throw new Exception($"Could not find folder to delete at path [{fullPath}]");

            // The delete is followed by relation cleanup, then a fresh read that must no longer
            // find the path, or an exception is thrown.
            await _mailboxHelper.DeleteMailFolder(item.MailFolder).ConfigureAwait(false);

            // remove orphaned relationships left behind by the folder delete
            await _mailboxHelper.CleanUpBrokenRelations().ConfigureAwait(false);

            folderStructure = await GetUserFolderStructure(user).ConfigureAwait(false);

            if (folderStructure.ContainsItemByPath(fullPath))
                throw new Exception($"Deletion failed for path [{fullPath}] reason unknown");
        }


        /// <summary>
        /// Source and target paths are used as given, without TrimPath.
        /// </summary>
        public async Task<List<int>> CopyMessages(ImapUser user, string sourceFolder, string targetFolder, int[] messageIds)
        {
            /* we can't send more messages to the database than the maximum parameters it can handle in one query
             */

            var maxbatch = _max_messages_per_query;

            var folderStructure = await GetUserFolderStructure(user).ConfigureAwait(false);

            if (!folderStructure.TryGetByPath(sourceFolder, out var sourceFolderItem))
                throw new Exception($"Can not copy items from folder [{sourceFolder}] because it does not exist");

            // ManagedFolders is matched without regard to case, so "trash" also triggers creation
            // on demand.
            if (!folderStructure.TryGetByPath(targetFolder, out var targetFolderItem))
            {
                // a well known folder, e.g. Trash, may not exist yet and is created on demand; any other missing target is an error
                if (!ManagedFolders.Contains(targetFolder))
                    throw new FolderMissingException(targetFolder);

                targetFolderItem = await GetOrAddParentFolder(user, targetFolder).ConfigureAwait(false);
            }

            var allMessages = messageIds.ToList();

            var messageCopies = new List<MailMessage>();
            int start = 0;

            // Example with 1200 ids and a batch size of 500: start goes 0, 500, 1000, and the last
            // range takes the remaining 200.
            while (start < allMessages.Count)
            {
                int remaining = allMessages.Count - start;

                if (remaining > maxbatch)
                    remaining = maxbatch;

                var chunkOfMessages = allMessages.GetRange(start, remaining);

                messageCopies.AddRange(await CopiesOf(chunkOfMessages, sourceFolderItem, targetFolderItem).ConfigureAwait(false));

                start = start + maxbatch;
            }


            // All copies are written in one call only after every batch has been read. A failed
            // batch therefore leaves nothing inserted.
            await _mailboxHelper.InsertOrUpdateMailMessages(messageCopies).ConfigureAwait(false);

            // Returns each copy's Id as it stands after InsertOrUpdateMailMessages.
            return messageCopies.Select(m => m.Id).ToList();
        }

        private async Task<List<MailMessage>> CopiesOf(List<int> messageIds, FolderStructureItem sourceFolderItem, FolderStructureItem targetFolderItem)
        {
            var messageCopies = new List<MailMessage>();

            var sourceMessages = (await _mailboxHelper.GetMailMessages(sourceFolderItem.MailFolder, messageIds).ConfigureAwait(false)).ToArray();

            // A count mismatch fails the whole copy rather than copying only part of the ids.
            if (sourceMessages.Length != messageIds.Count)
                throw new Exception($"Could not retrieve all messages for copying: {messageIds.Count} requested, {sourceMessages.Length} found");

            foreach (var message in sourceMessages)
            {
                // The shallow copy keeps the source's file reference and headers. Clearing Id and
                // setting FolderId makes it a row in the target folder.
                var messageCopy = message.ShallowCopy();
                messageCopy.Id = 0;
                messageCopy.FolderId = targetFolderItem.MailFolder.Id;
                messageCopies.Add(messageCopy);
            }

            return messageCopies;
        }

        /// <summary>
        /// Used for any folder path, not only parents. It returns the existing item or creates the
        /// folder and reads the structure again to return it.
        /// </summary>
        public async Task<FolderStructureItem> GetOrAddParentFolder(ImapUser user, string parentPath)
        {
            var folderStructure = await GetUserFolderStructure(user).ConfigureAwait(false);

            if (!folderStructure.TryGetByPath(parentPath, out var parentFolderStructureItem))
            {
                await AddFolder(user, parentPath).ConfigureAwait(false);

                folderStructure = await GetUserFolderStructure(user).ConfigureAwait(false);

                if (!folderStructure.TryGetByPath(parentPath, out parentFolderStructureItem))
                    throw new Exception($"Could not create parent folder [{parentPath}]");
            }

            return parentFolderStructureItem;
        }


        /// <summary>
        /// provides the full structure of folders for a user, starting with the root level
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public async Task<FolderStructure> GetUserFolderStructure(ImapUser user)
        {
            // Reads every folder of the mailbox and builds the tree on each call. Nothing is
            // cached, so every read reflects the latest writes.
            var builder = new FolderStructureBuilder();

            var folders = await _mailboxHelper.GetFolders(user.MailboxUid).ConfigureAwait(false);

            return builder.SetMailFolders(folders).Build().GetFolderStructure();
        }
    }
}
