/*
 * Keeps the IMAP server's index of mail folders and messages in a SQLite database and keeps it in
 * step with the message files on disk. Every read and write goes through one async connection.
 * Message updates and deletes can be held in a batch that belongs to one async flow and are
 * written together by ApplyChanges. ApplyChanges records a DeletedFile row for each message file
 * that no remaining row refers to, and removes the files only after the transaction commits.
 * Initialize creates the tables, finishes interrupted file removals, repairs unnamed folders and
 * refreshes every configured mailbox; later configuration updates refresh only the mailboxes that
 * were added. A refresh imports message manifests from the inbox and backup directories and can
 * recover unindexed files in the IMAP store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using FrameworkClasses.Helpers;
using LumiSoft.Net.IMAP;
using Ninject;
using GaldaTro.Orilla.Common;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.FileManifests;
using GaldaTro.Orilla.Vessel.Server.Imap.Enums;
using GaldaTro.Orilla.Vessel.Server.Imap.Helpers;
using GaldaTro.Orilla.Vessel.Server.Imap.Models;
using SQLite;
using AsyncSocketHandlerLib.Logging;


namespace GaldaTro.Orilla.Vessel.Server.Imap.MailboxHelper
{
    public partial class SqliteMailboxHelper : IMailboxHelper
    {
        /// <summary>
        /// Source of the tenant's mailbox list and of the message-action logging and
        /// orphan-recovery switches. The constructor subscribes to its OnUpdated event when it is
        /// not null.
        /// </summary>
        private readonly AutoLoadedOrillaVesselServerConfiguration _configuration;
        /// <summary>
        /// One connection shared by every method here; the batch, tombstone and import code all
        /// write through it.
        /// </summary>
        private readonly SQLiteAsyncConnection _db;
        private readonly string _dbFilePath;
        private readonly SQLiteOpenFlags _dbOpenFlags;
        private readonly IServiceLogger _serviceLogger;
        private readonly ImapLogger _imapLogger;
        /// <summary>
        /// Primary accounts seen at the last mailbox diff. It starts empty, so the first diff
        /// treats every configured mailbox as newly added.
        /// </summary>
        private List<string> _mailboxes;

        /// <summary>
        /// Name of the top-level folder that ReconcileImapStore puts recovered store files into.
        /// </summary>
        private const string RecoveredFolderName = "Recovered";

        /// <summary>
        /// Moved forward after writes. HasMailFolderChanged compares it with the last read time,
        /// and LastWrite returns it.
        /// </summary>
        private DateTime _lastDataBaseWrite;
        private DateTime _lastDataBaseRead;

        // A batch makes changes to message rows accumulate in memory and write
        // them all in one transaction when the batch ends. This is for code
        // that makes many changes in a row, like flag updates. A batch belongs
        // to the async flow that started it, and the helper is used from more
        // than one flow, so the batch must not simply live in the helper.
        private readonly AsyncLocal<BatchContext> _batch = new AsyncLocal<BatchContext>();


        private sealed class BatchContext
        {
            /// <summary>
            /// Nesting count for the flow. Zero means the context is finished, and the next
            /// BeginBatch starts a fresh one.
            /// </summary>
            public int Depth;
            /// <summary>
            /// Deferred updates keyed by message id. A second update of the same message replaces
            /// the first, so only the last state is written.
            /// </summary>
            public readonly Dictionary<int, MailMessage> Updates = new Dictionary<int, MailMessage>();
            /// <summary>
            /// Deferred deletes in call order. The same id can appear more than once, and
            /// ApplyChanges removes the repeats.
            /// </summary>
            public readonly List<PendingDelete> Deletes = new List<PendingDelete>();
        }


        private sealed class PendingDelete
        {
            /// <summary>
            /// The row as read just before the delete. It supplies the id, the mailbox, the file
            /// name and the machine folder.
            /// </summary>
            public MailMessage Message;
            /// <summary>
            /// Used to build the file path that goes into the tombstone.
            /// </summary>
            public ImapUser User;
        }


        // Only file names of this form are put into a query as text. Any
        // other name is treated as still in use, so its file is never deleted.
        private static readonly Regex SafeFileName = new Regex(@"\A[A-Za-z0-9._-]+\z");


        // A message file that is about to be deleted is remembered here first,
        // in the same transaction that removes its row. If the server stops
        // between the start of the delete and the end, the file removal is
        // finished on the next sweep.
        public sealed class DeletedFile
        {
            /// <summary>
            /// Assigned by SQLite on insert; sqlite-net writes it back to the object, and
            /// RemoveTombstonedFiles uses it to drop the record.
            /// </summary>
            [PrimaryKey, AutoIncrement]
            public int Id { get; set; }
            /// <summary>
            /// Indexed because GetTombstonedFileNames looks records up per mailbox.
            /// </summary>
            [Indexed]
            public long MailboxUid { get; set; }
            /// <summary>
            /// The name as stored in MailMessage.FileName, used to check whether any row still
            /// refers to the file. An Inbox delete writes two records with the same name.
            /// </summary>
            public string FileName { get; set; }
            /// <summary>
            /// Full path on disk that will be removed. For the manifest record it ends in
            /// .manifest.json.
            /// </summary>
            public string FilePath { get; set; }
            public DateTime DeletedUtc { get; set; }
        }


        /// <summary>
        /// Ninject supplies the configuration and the loggers, and filePath names the SQLite
        /// database file. No table is created here, so Initialize must run before the other methods
        /// touch the database.
        /// </summary>
        [Inject]
        public SqliteMailboxHelper(string filePath,
            AutoLoadedOrillaVesselServerConfiguration configuration,
            IServiceLogger logger,
            ImapLogger imapLogger
            )
        {
            _dbFilePath = filePath;
            // Create makes SQLite create the database file when it does not exist yet, so the
            // first start works on an empty path.
            _dbOpenFlags = SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create;
            // The last argument turns off storing DateTime values as ticks, so sqlite-net keeps
            // dates such as DeletedUtc and HeaderDate as text.
            _db = new SQLiteAsyncConnection(_dbFilePath, _dbOpenFlags, false);
            _configuration = configuration;
            _serviceLogger = logger;
            _imapLogger = imapLogger;
            _lastDataBaseWrite = DateTime.Now;
            // Starting the read time one day before the write time makes HasMailFolderChanged
            // report a change until GetMailMessages(folderIds) records a read.
            _lastDataBaseRead = DateTime.Now.AddDays(-1);
            _mailboxes = new List<string>();

            // These are static hooks on ImapSearchHelper, so each new instance replaces them with
            // methods bound to its own database.
            ImapSearchHelper.GetFolderFileNames = GetFolderFileNames;
            ImapSearchHelper.GetUnindexedFileNames = GetUnindexedFileNames;

            if (_configuration != null)
            {
                // Each later change to the configuration triggers a mailbox diff and a refresh of
                // the mailboxes that were added.
                _configuration.OnUpdated += ConfigurationOnUpdated;
            }
        }


        public async Task<IEnumerable<MailFolder>> GetFolders(long mailboxUid)
        {
            // All folders of the mailbox, subscribed or not.
            return await _db.Table<MailFolder>().Where(f => f.MailboxUid == mailboxUid).ToListAsync().ConfigureAwait(false);
        }


        public async Task<IEnumerable<MailFolder>> GetSubscribedFolders(long mailboxUid)
        {
            var result = await _db.Table<MailFolder>()
                .Where(f => f.MailboxUid == mailboxUid && f.IsSubscribed)
                .ToListAsync().ConfigureAwait(false);

            return result;
        }


        public async Task<IEnumerable<MailMessage>> GetMailMessages(ImapUser imapUser, string filename)
        {
            // Several rows can share one file name, for example after CopyMail, so this returns a
            // list.
            return await _db.Table<MailMessage>().Where(mm => mm.FileName == filename && mm.MailboxUid == imapUser.MailboxUid).ToListAsync().ConfigureAwait(false);
        }


        public async Task<IEnumerable<MailMessage>> GetMailMessages(MailFolder folder)
        {
            return await _db.Table<MailMessage>().Where(mm => mm.FolderId == folder.Id).ToListAsync().ConfigureAwait(false);
        }

        public async Task<IEnumerable<MailMessage>> GetMailMessages(MailFolder folder, IEnumerable<int> ids)
        {
            // Only ids that lie in the given folder come back; an id from another folder is left
            // out without an error.
            return await _db.Table<MailMessage>().Where(mm => mm.FolderId == folder.Id && ids.Contains(mm.Id)).ToListAsync().ConfigureAwait(false);
        }

        public async Task<IEnumerable<MailMessage>> GetMailMessages(IEnumerable<int> folderIds)
        {
            // This is the read time that HasMailFolderChanged weighs against the last write. The
            // other queries in this file leave it alone.
            _lastDataBaseRead = DateTime.Now;
            return await _db.Table<MailMessage>().Where(mm => folderIds.Contains(mm.FolderId)).ToListAsync().ConfigureAwait(false);
        }


        public async Task<int> GetMailMessagesCount(MailFolder folder)
        {
            return await _db.Table<MailMessage>().Where(mm => mm.FolderId == folder.Id).CountAsync().ConfigureAwait(false);
        }


        public async Task<int> GetMailMessagesCount(MailFolder folder, string flag, bool invertFlag = false)
        {
            string query;
            // Flags is matched as text with LIKE and a wildcard on both sides, so a flag matches
            // as a substring: with flag Seen, any Flags value containing Seen anywhere counts.
            if (invertFlag)
            {
                // NULL Flags must be listed explicitly, because NULL NOT LIKE x is NULL, not true.
                // Without it, messages with no flags at all would not be counted as lacking the
                // flag.
                query = "SELECT COUNT(id) FROM MailMessage WHERE FolderId = ? AND (Flags IS NULL OR Flags NOT LIKE ?)";
            }
            else
            {
                query = "SELECT COUNT(id) FROM MailMessage WHERE FolderId = ? AND Flags LIKE ?";
            }

            // The flag travels as a bound parameter with the % signs added in code, so it never
            // becomes part of the SQL text.
            return await _db.ExecuteScalarAsync<int>(query, folder.Id, $"%{flag}%").ConfigureAwait(false);
        }


        public async Task<int> GetMailMessagesHighestId()
        {
            string query = "SELECT MAX(id) FROM MailMessage;";
            return await _db.ExecuteScalarAsync<int>(query).ConfigureAwait(false);
        }

        public async Task<int> GetMailMessagesHighestId(MailFolder folder)
        {
            // IFNULL turns the NULL that MAX gives for an empty folder into 0.
            string query = "SELECT IFNULL(MAX(Id), 0) FROM MailMessage WHERE FolderId = ?;";
            return await _db.ExecuteScalarAsync<int>(query, folder.Id).ConfigureAwait(false);
        }

        public async Task<MailMessage> GetMailMessage(MailFolder folder, int id)
        {
            // FirstAsync throws when the folder has no row with this id; it does not return null.
            return await _db.Table<MailMessage>().Where(mm => mm.FolderId == folder.Id && mm.Id == id).FirstAsync().ConfigureAwait(false);
        }

        public async Task<MailMessage> GetMailMessage(int id)
        {
            // Looks the id up across all folders and mailboxes, and throws when it is missing,
            // like the folder overload.
            return await _db.Table<MailMessage>().Where(m => m.Id == id).FirstAsync().ConfigureAwait(false);
        }

        public async Task InsertOrUpdateMailMessage(MailMessage mailMessage)
        {
            // Only updates of existing rows are deferred. A new row with Id 0 is inserted at once
            // even inside a batch, so it gets its id from SQLite straight away.
            var batch = _batch.Value;
            if (batch != null && batch.Depth > 0 && mailMessage.Id > 0)
            {
                LogMessageAction(MessageAction.DbUpdate, mailMessage);
                // The write time is not moved here. It moves when EndBatch commits the run through
                // ApplyChanges.
                batch.Updates[mailMessage.Id] = mailMessage;
                return;
            }

            _lastDataBaseWrite = DateTime.Now;
            // An Id above 0 marks a row that came from the database or was already inserted,
            // because sqlite-net sets Id on InsertAsync.
            if (mailMessage.Id > 0)
            {
                LogMessageAction(MessageAction.DbUpdate, mailMessage);
                await _db.UpdateAsync(mailMessage).ConfigureAwait(false);
            }
            else
            {
                LogMessageAction(MessageAction.DbInsert, mailMessage);
                await _db.InsertAsync(mailMessage).ConfigureAwait(false);
            }
        }

        public async Task InsertOrUpdateMailMessages(IEnumerable<MailMessage> mailMessages)
        {
            // Unlike InsertOrUpdateMailMessage, this never joins a batch: updates and inserts are
            // written straight away, updates first and each as its own call.
            var updateList = new List<MailMessage>();
            var insertList = new List<MailMessage>();

            foreach (var mailMessage in mailMessages)
            {
                if (mailMessage.Id > 0)
                {
                    LogMessageAction(MessageAction.DbUpdate, mailMessage);
                    updateList.Add(mailMessage);
                }
                else
                {
                    LogMessageAction(MessageAction.DbInsert, mailMessage);
                    insertList.Add(mailMessage);
                }
            }

            await _db.UpdateAllAsync(updateList).ConfigureAwait(false);
            await _db.InsertAllAsync(insertList).ConfigureAwait(false);
            _lastDataBaseWrite = DateTime.Now;
        }


        public Task BeginBatch()
        {
            // Batches nest within one async flow: each BeginBatch adds one to Depth, and only the
            // outermost EndBatch writes.
            var batch = _batch.Value;
            // A context left at Depth 0 counts as finished. EndBatch is an async method, so its
            // clearing of _batch.Value may not carry back to the caller's flow. For that reason
            // the Depth check, not the null check alone, decides when a fresh context is started.
            if (batch == null || batch.Depth <= 0)
            {
                batch = new BatchContext();
            }
            batch.Depth++;
            // BeginBatch is not async, so setting the AsyncLocal here changes the caller's
            // execution context, and later calls in the same flow see the batch.
            _batch.Value = batch;
            return Task.FromResult(true);
        }


        public async Task<bool> EndBatch(bool commit)
        {
            var batch = _batch.Value;
            // An EndBatch without a matching BeginBatch does nothing and reports success.
            if (batch == null || batch.Depth <= 0)
            {
                return true;
            }

            batch.Depth--;
            // Inner EndBatch calls only count down, and their commit argument is ignored; only the
            // outermost call decides between writing and discarding. Example: Begin, Begin,
            // End(false), End(true) writes every deferred change.
            if (batch.Depth > 0)
            {
                return true;
            }

            _batch.Value = null;

            // With commit false all deferred updates and deletes are dropped. Nothing had been
            // written yet, so the database stays as it was before BeginBatch, apart from inserts,
            // which were never deferred.
            if (!commit)
            {
                return true;
            }

            // Returns false when the transaction failed; in that case none of the batch's updates
            // or deletes are written.
            return await ApplyChanges(batch.Updates.Values.ToList(), batch.Deletes).ConfigureAwait(false);
        }


        public async Task DeleteMessage(ImapUser user, int id)
        {
            // The batch is read before the await.
            var batch = _batch.Value;
            // The row is looked up within the user's mailbox, so an id from another mailbox is
            // treated like a missing one and nothing happens.
            var mailMessage = await _db.Table<MailMessage>()
                .Where(m => m.MailboxUid == user.MailboxUid && m.Id == id)
                .FirstOrDefaultAsync().ConfigureAwait(false);

            if (mailMessage == null)
            {
                return;
            }

            LogMessageAction(MessageAction.DbDelete, mailMessage);
            var pending = new PendingDelete
            {
                Message = mailMessage,
                User = user
            };

            // Inside a batch the delete waits for EndBatch. The row still exists until then, so
            // later reads in the same batch still see it.
            if (batch != null && batch.Depth > 0)
            {
                batch.Deletes.Add(pending);
                return;
            }

            // Outside a batch the delete is a run of one. A failed transaction becomes an
            // exception here, because there is no batch result to report it through.
            if (!await ApplyChanges(new List<MailMessage>(), new List<PendingDelete> { pending }).ConfigureAwait(false))
            {
                throw new Exception($"Could not delete message [{id}]");
            }
        }


        // Writes a run of message changes in one transaction. Row changes and
        // tombstones are in the same transaction, so a crash can not leave a
        // deleted row without its tombstone.
        private async Task<bool> ApplyChanges(List<MailMessage> updates, List<PendingDelete> deletes)
        {
            // An empty run writes nothing, opens no transaction and leaves the write time alone.
            if (updates.Count == 0 && deletes.Count == 0)
            {
                return true;
            }

            var tombstones = new List<DeletedFile>();
            try
            {
                // All statements run in one explicit transaction. Any exception inside rolls back
                // the updates, the deletes and the tombstone inserts together.
                await _db.RunInExplicitTransactionAsync(conn =>
                {
                    foreach (var mailMessage in updates)
                    {
                        // Deferred updates are written before the deletes, so an update for a
                        // message that is also deleted in the same run is removed by the delete.
                        conn.Update(mailMessage);
                    }

                    if (deletes.Count == 0)
                    {
                        return;
                    }

                    // ids can repeat within a batch; the second delete must
                    // not fail after the first one already removed the row
                    var ids = deletes.Select(d => d.Message.Id).Distinct().ToList();

                    // Ids are ints, so joining them into the SQL text cannot carry quotes. The 500
                    // step caps each statement: 1200 ids give three DELETEs, for positions 0–499,
                    // 500–999 and 1000–1199.
                    for (var index = 0; index < ids.Count; index += 500)
                    {
                        var chunk = ids.Skip(index).Take(500);
                        conn.Execute("DELETE FROM MailMessage WHERE Id IN (" + string.Join(",", chunk) + ")");
                    }

                    // a message can be stored under more than one id, so
                    // check the remaining rows before removing a shared file
                    foreach (var group in deletes.GroupBy(d => d.Message.MailboxUid))
                    {
                        // For each mailbox, the distinct non-empty file names of the deleted rows,
                        // compared without regard to case like every name set in this file.
                        var names = group.Select(d => d.Message.FileName)
                            .Where(n => !string.IsNullOrEmpty(n))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        // Only names that match SafeFileName are put into the
                        // query; any other name is kept.
                        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        // Names that fail SafeFileName never reach SQL. Adding them to keep leaves
                        // their files on disk and writes no tombstone for them.
                        foreach (var name in names.Where(n => !SafeFileName.IsMatch(n)))
                        {
                            keep.Add(name);
                        }

                        var safeNames = names.Where(n => SafeFileName.IsMatch(n)).ToList();
                        for (var index = 0; index < safeNames.Count; index += 500)
                        {
                            // SafeFileName allows no quotes, so these names are
                            // safe to put between single quotes
                            var chunk = safeNames.Skip(index).Take(500).Select(n => "'" + n + "'");
                            // This query runs after the DELETEs and inside the same transaction,
                            // so it sees only the rows that remain. A name found here is still
                            // used by another message, and its file stays.
                            var rows = conn.Query<MailMessageFileNameRow>(
                                "SELECT FileName FROM MailMessage WHERE MailboxUid = ? AND FileName IN (" + string.Join(",", chunk) + ")",
                                group.Key);
                            foreach (var row in rows)
                            {
                                keep.Add(row.FileName);
                            }
                        }

                        // Two deleted rows with the same file name would otherwise write two
                        // tombstones for one file. The first row claims the name.
                        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var pending in group)
                        {
                            var fileName = pending.Message.FileName;
                            if (string.IsNullOrEmpty(fileName) || keep.Contains(fileName) || !claimed.Add(fileName))
                            {
                                // still used elsewhere, or already tombstoned
                                // earlier in this run
                                continue;
                            }

                            // The path is computed now and stored, so the sweep after a crash can
                            // remove the file without needing a user object.
                            var filePath = pending.User.GetMailFilePath(pending.User, pending.Message);
                            tombstones.Add(new DeletedFile
                            {
                                MailboxUid = group.Key,
                                FileName = fileName,
                                FilePath = filePath,
                                DeletedUtc = DateTime.UtcNow
                            });

                            // the manifest belongs with the message
                            if (pending.Message.GetMachineFolder() == ImapMachineFolder.Inbox)
                            {
                                // Inbox messages keep a manifest beside the message file, so a
                                // second record with the same FileName covers it. The live check
                                // later keeps or removes both together.
                                tombstones.Add(new DeletedFile
                                {
                                    MailboxUid = group.Key,
                                    FileName = fileName,
                                    FilePath = filePath + ".manifest.json",
                                    DeletedUtc = DateTime.UtcNow
                                });
                            }
                        }
                    }

                    // Tombstones are inserted last, inside the same transaction as the row
                    // deletes. sqlite-net fills in each Id, which RemoveTombstonedFiles needs in
                    // order to drop the record.
                    foreach (var tombstone in tombstones)
                    {
                        conn.Insert(tombstone);
                    }
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The tombstones list may already hold records that were rolled back. Returning
                // here means no file is touched.
                _serviceLogger.LogException(ex, "IMAP | Could not apply a run of message changes; nothing was written");
                return false;
            }

            _lastDataBaseWrite = DateTime.Now;
            // Files are removed only after the commit. A crash before this point leaves committed
            // tombstones, and SweepTombstones finishes the removal later.
            await RemoveTombstonedFiles(tombstones).ConfigureAwait(false);
            return true;
        }


        // After the database rows are gone the files are removed, and the
        // record is dropped once the file is gone. A file that is in use is
        // left for the next sweep.
        private async Task RemoveTombstonedFiles(IList<DeletedFile> tombstones)
        {
            if (tombstones == null || tombstones.Count == 0)
            {
                return;
            }

            // A file another message still refers to is left alone.
            var live = await GetLiveFileNames(tombstones).ConfigureAwait(false);
            // Ids of tombstones that need no more work: either a row refers to the name again, so
            // the file is kept, or the file is gone.
            var done = new List<int>();
            foreach (var tombstone in tombstones)
            {
                // Keys join mailbox and name, for example 17/abc.eml, the same form
                // GetLiveFileNames builds. A live name short-circuits, so its file is not deleted
                // but its record is still dropped. DeleteMessageFile fails only on an exception,
                // such as a file in use, and then the record stays for the next sweep.
                if (live.Contains(tombstone.MailboxUid + "/" + tombstone.FileName) || DeleteMessageFile(tombstone.FilePath))
                {
                    done.Add(tombstone.Id);
                }
            }

            try
            {
                for (var index = 0; index < done.Count; index += 500)
                {
                    var chunk = done.Skip(index).Take(500);
                    // The ids are ints filled in by sqlite-net, so they go into the SQL as plain
                    // numbers, 500 per statement.
                    await _db.ExecuteAsync("DELETE FROM DeletedFile WHERE Id IN (" + string.Join(",", chunk) + ")").ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // The files are already gone, but the records stay. A later sweep finds the files
                // missing, which DeleteMessageFile counts as done, and drops the records then.
                _serviceLogger.LogException(ex, "IMAP | Could not drop tombstones of deleted message files");
            }
        }


        // The mailbox/file-name pairs that message rows still refer to; a name
        // that can not be checked counts as referred to.
        private async Task<HashSet<string>> GetLiveFileNames(IList<DeletedFile> tombstones)
        {
            var live = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var mailbox in tombstones.GroupBy(t => t.MailboxUid))
            {
                var names = mailbox
                    .Select(t => t.FileName)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Names that cannot be queried are counted as live, so RemoveTombstonedFiles drops
                // their records and leaves their files on disk.
                foreach (var name in names.Where(n => !SafeFileName.IsMatch(n)))
                {
                    live.Add(mailbox.Key + "/" + name);
                }

                var safeNames = names.Where(n => SafeFileName.IsMatch(n)).ToList();
                try
                {
                    for (var index = 0; index < safeNames.Count; index += 500)
                    {
                        // SafeFileName allows no quotes, so a name that got
                        // here is safe to put between single quotes
                        var chunk = safeNames.Skip(index).Take(500).Select(n => "'" + n + "'");
                        // This query runs outside any transaction, so it also sees rows inserted
                        // after the tombstone was written, such as a message imported again under
                        // the same name.
                        var rows = await _db.QueryAsync<MailMessageFileNameRow>(
                            "SELECT FileName FROM MailMessage WHERE MailboxUid = ? AND FileName IN (" + string.Join(",", chunk) + ")",
                            mailbox.Key).ConfigureAwait(false);
                        foreach (var row in rows)
                        {
                            live.Add(mailbox.Key + "/" + row.FileName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _serviceLogger.LogException(ex, "IMAP | Could not check tombstoned file names for live rows");
                    // the file is always kept when the check can not be done
                    foreach (var name in safeNames)
                    {
                        live.Add(mailbox.Key + "/" + name);
                    }
                }
            }

            return live;
        }


        // Finishes the file removals that a crash cut short.
        private async Task SweepTombstones()
        {
            try
            {
                // Every remaining DeletedFile record, across all mailboxes, is handed to
                // RemoveTombstonedFiles in one call.
                var remaining = await _db.Table<DeletedFile>().ToListAsync().ConfigureAwait(false);
                if (remaining.Count > 0)
                {
                    _serviceLogger.LogThreadInfoMessage($"IMAP | Finishing {remaining.Count} interrupted message file delete(s)");
                }

                await RemoveTombstonedFiles(remaining).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so Initialize and RefreshMailboxes carry on.
                _serviceLogger.LogException(ex, "IMAP | Could not finish interrupted message file deletes");
            }
        }


        private async Task<HashSet<string>> GetTombstonedFileNames(long mailboxUid)
        {
            // If the query fails the set stays empty, so for this run the callers treat no file as
            // tombstoned.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var rows = await _db.QueryAsync<MailMessageFileNameRow>(
                    "SELECT FileName FROM DeletedFile WHERE MailboxUid = ?",
                    mailboxUid).ConfigureAwait(false);
                foreach (var row in rows)
                {
                    if (!string.IsNullOrEmpty(row.FileName))
                    {
                        names.Add(row.FileName);
                    }
                }
            }
            catch (Exception ex)
            {
                _serviceLogger.LogException(ex, "IMAP | Could not read tombstones of deleted message files");
            }

            return names;
        }


        private bool DeleteMessageFile(string filePath)
        {
            try
            {
                // A file that is already gone counts as deleted, which lets tombstones for missing
                // files be dropped.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    _imapLogger.LogMessage($@"Deleted message file [{filePath}] from disk because there are no remaining references in the database");
                }

                return true;
            }
            catch (Exception ex)
            {
                _imapLogger.LogMessage($@"Error occured while trying to delete message file [{filePath}] {ex.Message}");
                // false keeps the tombstone for the next sweep. ImportMessages ignores this
                // result.
                return false;
            }
        }


        private void LogMessageAction(MessageAction action, MailMessage message)
        {
            // Any link of the configuration chain may be null, and a missing setting means no
            // logging.
            if (_configuration?.Tenant?.ServerSettings?.VesselServer?.ImapServer?.LogMessageActions ?? false)
            {
                MessageActionLogger.LogMessageAction(action, message);
            }
        }


        public async Task InsertOrUpdateMailFolder(MailFolder mailFolder)
        {
            // A folder that is its own parent would form a loop in the folder tree, so the write
            // is skipped and only logged.
            if (mailFolder != null
                && mailFolder.ParentId == mailFolder.Id)
            {
                _imapLogger.LogMessage($@"Folder {mailFolder.Name} id {mailFolder.Id} is it's own parent. Ignoring.");
                return;
            }

            // Id 0 means a new folder; sqlite-net assigns its Id on insert.
            if (mailFolder.Id > 0)
            {
                await _db.UpdateAsync(mailFolder).ConfigureAwait(false);
            }
            else
            {
                await _db.InsertAsync(mailFolder).ConfigureAwait(false);
            }

            _lastDataBaseWrite = DateTime.Now;
        }

        public async Task DeleteMailFolder(MailFolder mailFolder)
        {
            // Only the folder row is deleted. Its messages and child folders keep their FolderId
            // and ParentId until CleanUpBrokenRelations removes rows that point to missing
            // folders.
            await _db.DeleteAsync(mailFolder).ConfigureAwait(false);
            _lastDataBaseWrite = DateTime.Now;
        }

        public async Task SubscribeToFolder(MailFolder mailFolder)
        {
            // The caller's object is changed before the write, so it shows the new state even if
            // the update then throws.
            mailFolder.IsSubscribed = true;
            await _db.UpdateAsync(mailFolder).ConfigureAwait(false);
        }

        public async Task UnsubscribeFromFolder(MailFolder mailFolder)
        {
            mailFolder.IsSubscribed = false;
            await _db.UpdateAsync(mailFolder).ConfigureAwait(false);
        }

        public async Task MoveFolder(MailFolder sourceFolder, MailFolder targetFolder)
        {
            // The write goes through InsertOrUpdateMailFolder, so moving a folder into itself
            // (source and target both id 5) sets ParentId 5 on folder 5 and is refused there. The
            // in-memory ParentId stays changed.
            sourceFolder.ParentId = targetFolder.Id;
            await InsertOrUpdateMailFolder(sourceFolder).ConfigureAwait(false);
            _lastDataBaseWrite = DateTime.Now;
        }

        public async Task CopyMail(MailMessage mailMessage, MailFolder targetFolder)
        {
            LogMessageAction(MessageAction.MbxCopy, mailMessage);

            // The copy keeps FileName, so two rows then share one file on disk. ApplyChanges and
            // RemoveTombstonedFiles check for such rows before they remove a file.
            var newMailMessage = mailMessage.ShallowCopy();
            // Id 0 makes InsertOrUpdateMailMessage insert a new row, even inside a batch.
            newMailMessage.Id = 0;
            newMailMessage.FolderId = targetFolder.Id;
            await InsertOrUpdateMailMessage(newMailMessage).ConfigureAwait(false);
            _lastDataBaseWrite = DateTime.Now;
        }

        public async Task CopyMails(IEnumerable<MailMessage> mailMessagesEnumerable, MailFolder targetFolder)
        {
            var mailMessages = new List<MailMessage>();
            foreach (var mailMessage in mailMessagesEnumerable)
            {
                LogMessageAction(MessageAction.MbxCopy, mailMessage);

                var newMailMessage = mailMessage.ShallowCopy();
                newMailMessage.Id = 0;
                newMailMessage.FolderId = targetFolder.Id;
                mailMessages.Add(newMailMessage);
            }

            // Goes through InsertOrUpdateMailMessages, so the copies are inserted at once and
            // never join a batch.
            await InsertOrUpdateMailMessages(mailMessages).ConfigureAwait(false);
            _lastDataBaseWrite = DateTime.Now;
        }

        public async Task InsertOrUpdateMailFolders(IEnumerable<MailFolder> mailFolders)
        {
            var updateList = new List<MailFolder>();
            var insertList = new List<MailFolder>();

            foreach (var mailFolder in mailFolders)
            {
                if (mailFolder.Id > 0)
                {
                    updateList.Add(mailFolder);
                }
                else
                {
                    insertList.Add(mailFolder);
                }
            }

            await _db.UpdateAllAsync(updateList).ConfigureAwait(false);
            await _db.InsertAllAsync(insertList).ConfigureAwait(false);
            _lastDataBaseWrite = DateTime.Now;
        }

        public async Task<bool> HasMailFolder(int id, long? mailBoxId = null)
        {
            if (mailBoxId != null)
            {
                // With a mailbox id the folder must also belong to that mailbox. Without one, a
                // folder with this id in any mailbox counts.
                return await _db.Table<MailFolder>().Where(mf => mf.Id == id && mf.MailboxUid == mailBoxId.Value).CountAsync() > 0;
            }

            return await _db.Table<MailFolder>().Where(mf => mf.Id == id).CountAsync() > 0;
        }


        public async Task<bool> HasMailMessage(string fileName, ImapUser user = null)
        {
            if (user == null)
            {
                // Without a user, a row in any mailbox counts.
                return await _db.Table<MailMessage>().Where(m => m.FileName == fileName).CountAsync().ConfigureAwait(false) > 0;
            }
            return await _db.Table<MailMessage>().Where(m => m.FileName == fileName && m.MailboxUid == user.MailboxUid).CountAsync().ConfigureAwait(false) > 0;
        }

        public async Task<bool> HasMailMessage(string fileName, long mailboxId)
        {
            return await _db.Table<MailMessage>().Where(m => m.FileName == fileName && m.MailboxUid == mailboxId).CountAsync().ConfigureAwait(false) > 0;
        }


        /// <summary>
        /// Backs ImapSearchHelper.GetFolderFileNames. The hook is synchronous, so the method waits
        /// on the async query with Result. Only Id, FileName and MachineFolder are selected, so
        /// every other property of the returned rows keeps its default.
        /// </summary>
        private IList<MailMessage> GetFolderFileNames(MailFolder mailFolder)
        {
            if (mailFolder == null)
            {
                // A null folder gives null, the same result as a failed query below.
                return null;
            }

            try
            {
                // Exceptions raised through Result arrive wrapped in AggregateException, and the
                // catch below takes any exception.
                return _db.QueryAsync<MailMessage>("SELECT Id, FileName, MachineFolder FROM MailMessage WHERE FolderId = ?", mailFolder.Id).Result;
            }
            catch (Exception ex)
            {
                _serviceLogger.LogException(ex, "IMAP | Could not list the file names of a folder for a header search");
                return null;
            }
        }


        // Rows of a folder whose headers have not been indexed yet.
        private IList<MailMessage> GetUnindexedFileNames(MailFolder mailFolder)
        {
            if (mailFolder == null)
            {
                return null;
            }

            try
            {
                // Empty and NULL HeaderMessageId both count as not yet indexed. As in
                // GetFolderFileNames, only three columns are filled.
                return _db.QueryAsync<MailMessage>(
                        "SELECT Id, FileName, MachineFolder FROM MailMessage WHERE FolderId = ? AND (HeaderMessageId IS NULL OR HeaderMessageId = '')",
                        mailFolder.Id)
                    .Result;
            }
            catch (Exception ex)
            {
                _serviceLogger.LogException(ex, "IMAP | Could not list unindexed messages for a header search");
                return null;
            }
        }




        public async Task CleanUpBrokenRelations()
        {
            // Self-parents are cleared first. With ParentId NULL the next statement leaves such
            // folders alone, because NULL NOT IN (...) is not true in SQL; root folders with a
            // NULL ParentId survive for the same reason.
            await _db.ExecuteAsync("Update MailFolder set ParentId = null where ParentId = Id;").ConfigureAwait(false);
            await _db.ExecuteAsync("DELETE FROM MailFolder WHERE ParentId NOT IN (SELECT id from MailFolder);").ConfigureAwait(false);
            // Runs after the folder delete, so messages in folders removed by the statement above
            // are removed too.
            await _db.ExecuteAsync("DELETE FROM MailMessage WHERE FolderId NOT IN (SELECT id from MailFolder);").ConfigureAwait(false);
            _lastDataBaseWrite = DateTime.Now;
        }

        public async Task CleanUpInvalidFolders()
        {
            var folderIdsToDelete = new List<int>();
            var folderIdsToRename = new List<int>();
            try
            {
                // Matches both empty and NULL names.
                var folders = await _db.Table<MailFolder>().Where(f => f.Name == "" || f.Name == null).ToListAsync().ConfigureAwait(false);

                foreach (var folder in folders)
                {
                    _serviceLogger.LogThreadInfoMessage($@"Found folder without name Id {folder.Id}");
                    // A folder counts as in use when it has a child folder or, checked only if it
                    // has none, at least one message.
                    bool hasChildren = (await _db.Table<MailFolder>().Where(f => f.ParentId == folder.Id).CountAsync().ConfigureAwait(false)) > 0;

                    if (!hasChildren)
                    {
                        hasChildren = (await _db.Table<MailMessage>().Where(m => m.FolderId == folder.Id).CountAsync().ConfigureAwait(false)) > 0;
                    }

                    if (hasChildren)
                    {
                        _serviceLogger.LogThreadInfoMessage($@"Folder {folder.Id} is not empty, will be given a name.");
                        folderIdsToRename.Add(folder.Id);
                    }
                    else
                    {
                        _serviceLogger.LogThreadInfoMessage($@"Folder {folder.Id} is empty, will be deleted.");
                        folderIdsToDelete.Add(folder.Id);
                    }
                }

                foreach (var folderId in folderIdsToDelete)
                {
                    _serviceLogger.LogThreadInfoMessage($@"Delete empty unnamed folder [{folderId}]");
                    try
                    {
                        // folderId is an int, so the interpolated SQL holds only a number. A
                        // single failure is logged, and the loop goes on with the next id.
                        await _db.ExecuteAsync($@"DELETE FROM MailFolder WHERE Id = {folderId};").ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _serviceLogger.LogException(ex, $@"Delete empty unnamed folder [{folderId}]");
                    }
                }

                foreach (var folderId in folderIdsToRename)
                {
                    _serviceLogger.LogThreadInfoMessage($@"Rename folder to [Folder {folderId}]");
                    try
                    {
                        // Example: folder 42 is renamed to Folder 42, which ties each new name to
                        // its id.
                        await _db.ExecuteAsync($@"UPDATE MailFolder set name = 'Folder {folderId}' WHERE Id = {folderId};").ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _serviceLogger.LogException(ex, $@"Rename folder to [Folder {folderId}]");
                    }
                }
            }
            catch (Exception ex) 
            {
                _serviceLogger.LogException(ex, "Cleaning up invalid folders failed.");
            }
        }


        public async Task Initialize()
        {
            _serviceLogger.LogThreadInfoMessage("Initializing IMAP SQLite database");

            try
            {
                if (_db == null)
                {
                    throw new Exception("_db is null");
                }

                // CreateTableAsync also adds missing columns to an existing table, so an older
                // database gains any new columns here.
                await _db.CreateTableAsync<MailMessage>().ConfigureAwait(false);
                await _db.CreateTableAsync<MailFolder>().ConfigureAwait(false);
                await _db.CreateTableAsync<DeletedFile>().ConfigureAwait(false);

                // before refreshing, so that a restart also finishes file
                // deletes that were interrupted by the crash
                await SweepTombstones().ConfigureAwait(false);

                await CleanUpInvalidFolders().ConfigureAwait(false);

                // On the first call _mailboxes is empty, so every configured mailbox is refreshed
                // here.
                await UpdateMailboxesIfNeeded().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Errors go to both loggers and are not rethrown, so the caller sees a completed
                // Initialize even after a failure.
                _serviceLogger.LogException(ex, "An exception occured during Initialization of the IMAP Server");
                _imapLogger.LogMessage("An exception occured during Initialization of the IMAP Server", ex.StackTrace, MessageLevel.Error, true, false);
                _imapLogger.LogMessage("An exception occured during Initialization of the IMAP Server", ex.Message, MessageLevel.Error, true, false);
            }
        }



        public async Task<IEnumerable<int>> SearchForMessages(ImapUser user, IMAP_Search_Key searchKey)
        {
            // The base query is limited to the user's mailbox through a bound parameter, and
            // ImapSearchHelper adds the search criteria on top of it.
            var q = new AsyncRawTableQuery<MailMessage>(_db, new RawWhereQuery("\"MailboxUid\" = ?", new object[] { user.MailboxUid }));

            var list = await ImapSearchHelper.WhereCriteria(q, searchKey, user).ToListAsync().ConfigureAwait(false);

            return list.Select(m => m.Id);
        }

        public async Task<IEnumerable<int>> SearchForMessages(ImapUser user, MailFolder mailFolder, IMAP_Search_Key searchKey)
        {
            var q = new AsyncRawTableQuery<MailMessage>(_db, new RawWhereQuery("\"FolderId\" = ?", new object[] { mailFolder.Id }));
            var list = await ImapSearchHelper.WhereCriteria(q, searchKey, user, mailFolder).ToListAsync().ConfigureAwait(false);

            return list.Select(m => m.Id);
        }

        public async Task<IEnumerable<int>> SearchForMessages(ImapUser user, MailFolder[] mailFolders, IMAP_Search_Key searchKey)
        {
            var folderIds = mailFolders.Select(m => m.Id);
            // One placeholder per folder keeps the ids as parameters: folders 3 and 7 give
            // "FolderId" IN (?,?) with the arguments 3 and 7.
            var q = new AsyncRawTableQuery<MailMessage>(_db, new RawWhereQuery("\"FolderId\" IN (" + string.Join(",", folderIds.Select(id => "?")) + ")", folderIds.Cast<object>().ToArray()));
            var list = await ImapSearchHelper.WhereCriteria(q, searchKey, user).ToListAsync().ConfigureAwait(false);

            return list.Select(m => m.Id);
        }




        private async void ConfigurationOnUpdated(object sender, System.EventArgs e)
        {
            // Each OnUpdated event reruns the mailbox diff, and only added mailboxes are
            // refreshed.
            await UpdateMailboxesIfNeeded().ConfigureAwait(false);
        }

        /// <summary>
        /// Refresh the mailbox with SQLite data
        /// </summary>
        private async Task RefreshMailbox(OrillaVesselServerConfigurationTenant tenant, OrillaVesselServerConfigurationTenantMailbox mailbox)
        {
            _serviceLogger.LogThreadInfoMessage($@"RefreshMailbox {tenant.TenantUid}, {mailbox.MailboxUid} [{mailbox.PrimaryAccount}]");

            var imapUser = new ImapUser(tenant, mailbox);

            try
            {
                string inboxFolder = imapUser.GetInboxFolder();
                DirectoryInfo inboxFolderDirectoryInfo = new DirectoryInfo(inboxFolder);

                string backupFolder = imapUser.GetBackupFolder();
                DirectoryInfo backupFolderDirectoryInfo = new DirectoryInfo(backupFolder);

                var folderHelper = new ImapFolderHelper(this);

                // The folders returned for INBOX and SENT are where ImportMessages puts inbox and
                // backup messages. The other default folders are only ensured.
                var virtualInboxFolder = await folderHelper.GetOrAddParentFolder(imapUser, @"INBOX").ConfigureAwait(false);
                var virtualSentFolder = await folderHelper.GetOrAddParentFolder(imapUser, @"SENT").ConfigureAwait(false);
                await folderHelper.GetOrAddParentFolder(imapUser, @"Drafts").ConfigureAwait(false);
                await folderHelper.GetOrAddParentFolder(imapUser, @"Sent").ConfigureAwait(false);
                await folderHelper.GetOrAddParentFolder(imapUser, @"Junk").ConfigureAwait(false);
                await folderHelper.GetOrAddParentFolder(imapUser, @"Trash").ConfigureAwait(false);

                // the vessel-managed folders get re-subscribed on every run
                await ResubscribeManagedFolders(imapUser, folderHelper).ConfigureAwait(false);

                // A missing inbox directory skips only the inbox import; the backup import and the
                // store check still run.
                if (inboxFolderDirectoryInfo.Exists)
                {
                    await ImportMessages(imapUser, mailbox, inboxFolderDirectoryInfo, virtualInboxFolder).ConfigureAwait(false);
                }
                else
                {
                    _serviceLogger.LogThreadInfoMessage($@"IMAP | Could not find inbox folder [{inboxFolder}], skipping message indexing for Mailbox [{mailbox.PrimaryAccount}]");
                }

                if (backupFolderDirectoryInfo.Exists)
                {
                    // With inboxItem false, backup messages are moved into the IMAP store and
                    // marked Seen.
                    await ImportMessages(imapUser, mailbox, backupFolderDirectoryInfo, virtualSentFolder, false).ConfigureAwait(false);
                }

                // files in the IMAP store without a row are invisible to
                // every mail client
                try
                {
                    // Runs after both imports, so files just moved out of the backup directory
                    // already have rows and do not count as orphans.
                    await ReconcileImapStore(imapUser, folderHelper).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // its own failure must not take the import above down
                    _serviceLogger.LogException(ex, $@"IMAP | Store check failed for mailbox [{imapUser.MailboxUid}]; mail delivery is unaffected");
                }
            }
            catch (Exception ex)
            {
                _serviceLogger.LogException(ex, $@"IMAP | Exception was thrown during refreshing of mailbox [{imapUser.MailboxUid}] in tenant [{imapUser.TenantUid}]");
            }

            // Set even when the refresh failed, so HasMailFolderChanged reports a change either
            // way.
            _lastDataBaseWrite = DateTime.Now;
        }


        // Finds message files in the IMAP store that have no MailMessage row
        // and no tombstone. When enabled in the configuration, they are
        // indexed into the Recovered folder; otherwise they are only reported.
        private async Task ReconcileImapStore(ImapUser imapUser, ImapFolderHelper folderHelper)
        {
            var imapFolder = new DirectoryInfo(imapUser.GetImapFolder());
            if (!imapFolder.Exists)
            {
                return;
            }

            // Only .eml files are checked; any other file in the store is ignored.
            var files = imapFolder.GetFiles("*.eml");
            var machineFolderImap = (int)ImapMachineFolder.Imap;

            var rows = await _db.Table<MailMessage>()
                .Where(m => m.MailboxUid == imapUser.MailboxUid && m.MachineFolder == machineFolderImap)
                .ToListAsync().ConfigureAwait(false);

            // File names of this mailbox's rows in the IMAP machine folder. A file matches when
            // its database name is among them, compared without regard to case.
            var indexed = new HashSet<string>(rows.Select(m => m.FileName), StringComparer.OrdinalIgnoreCase);
            var tombstoned = await GetTombstonedFileNames(imapUser.MailboxUid).ConfigureAwait(false);

            // A tombstoned file is being deleted, so it is not recovered even though it has no
            // row.
            var orphans = files.Where(f => !indexed.Contains(ImapFolderHelper.GetFileNameForDatabase(f))
                                           && !tombstoned.Contains(ImapFolderHelper.GetFileNameForDatabase(f)))
                               .ToArray();
            if (orphans.Length == 0)
            {
                _serviceLogger.LogThreadInfoMessage($@"IMAP | Store check mailbox [{imapUser.MailboxUid}]: {files.Length} file(s), all indexed");
                return;
            }

            // Total orphan size in bytes, used only in the report.
            var orphanBytes = orphans.Sum(f => f.Length);
            if (!IndexOrphanedImapMessagesEnabled())
            {
                _serviceLogger.LogThreadInfoMessage($@"IMAP | Store check mailbox [{imapUser.MailboxUid}]: {orphans.Length} of {files.Length} file(s) " +
                                                    $@"({orphanBytes} bytes) are NOT in the index and are therefore invisible to every mail client. " +
                                                    $@"Set imapServer.indexOrphanedImapMessages to recover them.");
                return;
            }

            // The Recovered folder is only touched when there is something to recover and recovery
            // is enabled.
            var recoveredFolder = await folderHelper.GetOrAddParentFolder(imapUser, RecoveredFolderName).ConfigureAwait(false);

            var inserted = 0;
            var skipped = 0;
            foreach (var file in orphans)
            {
                try
                {
                    // Headers are read from the file itself, and an exception here skips only this
                    // file.
                    var headers = MessageHeaders.Read(file.FullName);
                    // without a header date, the file time is used
                    var date = headers.Date ?? file.LastWriteTimeUtc;

                    var mailMessage = new MailMessage
                    {
                        MailboxUid = imapUser.MailboxUid,
                        FolderId = recoveredFolder.MailFolder.Id,
                        FileName = ImapFolderHelper.GetFileNameForDatabase(file),
                        Size = (int)file.Length,
                        HeaderSubject = headers.Subject,
                        HeaderBcc = headers.Bcc,
                        HeaderCc = headers.Cc,
                        HeaderDate = date,
                        InternalDate = date,
                        HeaderTo = headers.To,
                        HeaderFrom = headers.From,
                        HeaderMessageId = headers.MessageId
                    };
                    // Marking the row as an IMAP store message means the next store check finds it
                    // among the indexed rows.
                    mailMessage.SetMachineFolder(ImapMachineFolder.Imap);
                    // recovered messages are marked as read
                    mailMessage.AddFlag("Seen");

                    // Id is still 0, so the row is inserted at once, even inside a batch.
                    await InsertOrUpdateMailMessage(mailMessage).ConfigureAwait(false);
                    inserted++;
                }
                catch (IOException ex)
                {
                    // A file that cannot be read gets no row and stays an orphan, so the next
                    // refresh tries it again.
                    skipped++;
                    _serviceLogger.LogThreadInfoMessage($"IMAP | Skipped orphan [{file.Name}], will retry next run: {ex.Message}");
                }
                catch (UnauthorizedAccessException ex)
                {
                    skipped++;
                    _serviceLogger.LogThreadInfoMessage($"IMAP | Skipped orphan [{file.Name}], no access: {ex.Message}");
                }
                catch (Exception ex)
                {
                    skipped++;
                    _serviceLogger.LogException(ex, $"IMAP | Skipped orphan [{file.Name}]");
                }
            }

            _lastDataBaseWrite = DateTime.Now;
            _serviceLogger.LogThreadInfoMessage($@"IMAP | Store check mailbox [{imapUser.MailboxUid}]: recovered {inserted} of {orphans.Length} " +
                                                $@"orphaned message(s) into [{RecoveredFolderName}]" +
                                                (skipped > 0 ? $@", skipped {skipped} unreadable" : string.Empty));
        }


        private bool IndexOrphanedImapMessagesEnabled()
        {
            // Off unless the setting is present and true.
            return _configuration?.Tenant?.ServerSettings?.VesselServer?.ImapServer?.IndexOrphanedImapMessages ?? false;
        }


        // A vessel-managed folder that is not subscribed does not show up in
        // mail clients, so such folders are subscribed again on every run.
        private async Task ResubscribeManagedFolders(ImapUser imapUser, ImapFolderHelper folderHelper)
        {
            try
            {
                var folderStructure = await folderHelper.GetUserFolderStructure(imapUser).ConfigureAwait(false);
                foreach (var folder in folderStructure.GetItems())
                {
                    // A folder is left as it is when it has no row, is already subscribed, or has
                    // a full path outside ManagedFolders.
                    if (folder.MailFolder == null
                        || folder.MailFolder.IsSubscribed
                        || !ImapFolderHelper.ManagedFolders.Contains(folder.FullPath))
                    {
                        continue;
                    }

                    // Each subscription is written at once. A failure stops the loop and is logged
                    // below without failing the refresh.
                    await SubscribeToFolder(folder.MailFolder).ConfigureAwait(false);
                    _serviceLogger.LogThreadInfoMessage($@"IMAP | Re-subscribed vessel-managed folder [{folder.FullPath}] for mailbox [{imapUser.MailboxUid}]");
                }
            }
            catch (Exception ex)
            {
                _serviceLogger.LogException(ex, "IMAP | Could not re-subscribe vessel-managed folders");
            }
        }



        private async Task ImportMessages(ImapUser imapUser, OrillaVesselServerConfigurationTenantMailbox mailbox, DirectoryInfo folderDirectoryInfo, FolderStructureItem virtualFolder, bool inboxItem = true)
        {
            // The file list is taken once, so manifests written later wait for the next refresh.
            var filePaths = folderDirectoryInfo.GetFiles("*.content.msg.manifest.json").Select(fi => fi.FullName).ToArray();
            var manifestAmount = filePaths.Length;
            var manifestsInsertedAmount = 0;
            var manifestsSkippedAmount = 0;

            _serviceLogger.LogThreadInfoMessage($@"Found {manifestAmount} manifests");

            // file names that are already indexed, so that a check does not
            // need a query per file
            var indexedFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // One query loads every indexed name of the mailbox, across all folders and machine
            // folders.
            foreach (var row in await _db.QueryAsync<MailMessageFileNameRow>(
                "SELECT FileName FROM MailMessage WHERE MailboxUid = ?",
                imapUser.MailboxUid).ConfigureAwait(false))
            {
                if (!string.IsNullOrEmpty(row.FileName))
                {
                    indexedFileNames.Add(row.FileName);
                }
            }

            // files that are gone on purpose, so that a file removal cut
            // short by a crash is finished instead of being indexed again
            var tombstoned = await GetTombstonedFileNames(imapUser.MailboxUid).ConfigureAwait(false);

            foreach (var manifestFilePath in filePaths)
            {
                var fileName = ImapFolderHelper.GetFileNameForDatabase(new FileInfo(manifestFilePath));
                // The message file sits beside its manifest under the same name without the
                // manifest suffix, for example a.content.msg.manifest.json and a.content.msg.
                var msgFile = manifestFilePath.Replace(".content.msg.manifest.json", ".content.msg");

                // Tombstoned and without a row means the database delete committed, so both files
                // are removed and no row is made. If a row exists again, the name is in use and
                // the import goes on as usual.
                if (tombstoned.Contains(fileName) && !indexedFileNames.Contains(fileName))
                {
                    // the database delete was committed, only the file removal was lost
                    DeleteMessageFile(msgFile);
                    DeleteMessageFile(manifestFilePath);
                    continue;
                }

                var indexed = indexedFileNames.Contains(fileName);

                // an Inbox message that is already indexed is left as it is
                if (indexed && inboxItem)
                {
                    continue;
                }

                // A manifest that cannot be read is skipped without being counted, and is tried
                // again on the next run.
                if (!FileManifestBase.FromFile<MessageFileManifest>(manifestFilePath, out var manifest))
                {
                    continue;
                }

                // Manifests for an address that is not among the mailbox's addresses are skipped
                // and not counted.
                if (!EmailHelpers.ContainsEmailAddress(mailbox.AllEmailAddresses(), manifest.MailboxAddress))
                {
                    continue;
                }

                // For the backup directory an indexed name reaches this check. Only manifests
                // marked as backup are cleaned up here; the rest go on to be imported.
                if (indexed && manifest.IsBackup)
                {
                    // left over from an interrupted delete
                    FileSystemHelpers.ForciblyDeleteFile(manifestFilePath, true);
                    FileSystemHelpers.ForciblyDeleteFile(msgFile, true);
                    continue;
                }

                // An exception while reading headers, moving the file or writing the row skips
                // only this manifest.
                try
                {
                    var headers = MessageHeaders.Read(msgFile);
                    // Without a header date the import time is used for both dates, whereas
                    // recovered store files use the file time.
                    var deliveryDate = headers.Date ?? DateTime.UtcNow;

                    var mailMessage = new MailMessage
                    {
                        MailboxUid = imapUser.MailboxUid,
                        FolderId = virtualFolder.MailFolder.Id,
                        FileName = fileName,
                        Size = ImapHelper.GetFileSize(msgFile),
                        HeaderSubject = headers.Subject,
                        HeaderBcc = headers.Bcc,
                        HeaderCc = headers.Cc,
                        HeaderDate = deliveryDate,
                        InternalDate = deliveryDate,
                        HeaderTo = headers.To,
                        HeaderFrom = headers.From,
                        HeaderMessageId = headers.MessageId
                    };
                    // Inbox messages stay in place together with their manifest, which is why an
                    // Inbox delete also tombstones the manifest.
                    if (inboxItem)
                    {
                        mailMessage.SetMachineFolder(ImapMachineFolder.Inbox);
                    }
                    else
                    {
                        mailMessage.SetMachineFolder(ImapMachineFolder.Imap);
                        mailMessage.AddFlag("Seen");

                        var fileFullPath = mailMessage.GetFullFilePath(imapUser);
                        // If the move fails, no row is written and the manifest stays, so the next
                        // run finds the message again.
                        if (!FileSystemHelpers.ForciblyMoveFile(msgFile, fileFullPath, true))
                        {
                            manifestsSkippedAmount++;
                            continue;
                        }

                        FileSystemHelpers.ForciblyDeleteFile(manifestFilePath, true);
                    }

                    await InsertOrUpdateMailMessage(mailMessage);
                    // Adding the name means a later manifest in this loop with the same database
                    // name counts as indexed.
                    indexedFileNames.Add(fileName);

                    manifestsInsertedAmount++;
                }
                catch (IOException ex)
                {
                    manifestsSkippedAmount++;
                    // still locked by the writer, nothing has been recorded,
                    // so the next run simply tries again
                    _serviceLogger.LogThreadInfoMessage($"IMAP | Skipped file [{msgFile}], will retry next run: {ex.Message}");
                }
                catch (UnauthorizedAccessException ex)
                {
                    manifestsSkippedAmount++;
                    _serviceLogger.LogThreadInfoMessage($"IMAP | Skipped file [{msgFile}], no access: {ex.Message}");
                }
                catch (Exception ex)
                {
                    manifestsSkippedAmount++;
                    _serviceLogger.LogException(ex, $"IMAP | Skipped file [{msgFile}]");
                }
            }

            _lastDataBaseWrite = DateTime.Now;
            _serviceLogger.LogThreadInfoMessage($@"IMAP | Done, inserted {manifestsInsertedAmount}/{manifestAmount} manifests into SQLite" +
                                                (manifestsSkippedAmount > 0 ? $@", skipped {manifestsSkippedAmount} unreadable" : string.Empty));
        }


        /// <summary>
        /// A null filter refreshes every mailbox of the tenant. Otherwise only mailboxes whose
        /// PrimaryAccount is in the filter are refreshed, matched by the collection's own Contains.
        /// </summary>
        public async Task RefreshMailboxes(ICollection<string> primaryAccountFilter = null)
        {
            if (_configuration == null)
            {
                // Unlike Initialize, this throws when the configuration is missing, while a
                // missing tenant is only logged.
                throw new Exception("_configuration is null");
            }

            var tenant = _configuration.Tenant;
            if (tenant == null)
            {
                _serviceLogger.LogThreadInfoMessage("Couldn't initialize mailboxes, no tenant found");
                return;
            }

            var hasFilter = primaryAccountFilter != null;

            // before importing, so that a delete that was cut short by a crash
            // is finished instead of being indexed again straight away
            await SweepTombstones().ConfigureAwait(false);

            _serviceLogger.LogThreadInfoMessage($"Starting RefreshMailboxes {(hasFilter ? $"with filter ({primaryAccountFilter?.Count} items)" : "without filter")}");

            // ToArray takes a snapshot, so a configuration change during the refresh does not
            // disturb the loop.
            foreach (var mailbox in tenant.Mailboxes.ToArray())
            {
                if (primaryAccountFilter == null || primaryAccountFilter.Contains(mailbox.PrimaryAccount))
                {
                    await RefreshMailbox(tenant, mailbox).ConfigureAwait(false);
                }
            }

            _lastDataBaseWrite = DateTime.Now;
        }


        /// <summary>
        /// Returns false only when the tenant or its mailbox list is missing; otherwise it returns
        /// true, even when nothing was added or removed.
        /// </summary>
        private bool TryGetMailboxesListChanges(out List<string> newMailboxList, out List<string> newlyAddedMailboxes, out List<string> removedMailboxes)
        {
            newMailboxList = null;
            newlyAddedMailboxes = null;
            removedMailboxes = null;

            if (_configuration?.Tenant?.Mailboxes == null)
            {
                return false;
            }

            newMailboxList = new List<string>();

            // Snapshot of the configured mailboxes, whose primary accounts are diffed against
            // _mailboxes below. Except uses set semantics with the default string comparison: old
            // [a, b] and new [b, c] give added [c] and removed [a], and a repeated account appears
            // once.
            var mailboxes = _configuration.Tenant.Mailboxes.ToArray();
            foreach (var mailbox in mailboxes)
            {
                newMailboxList.Add(mailbox.PrimaryAccount);
            }

            // get the list if newly added mailboxes
            newlyAddedMailboxes = newMailboxList.Except(_mailboxes.ToArray()).ToList();

            // get the list of removed mailboxes
            removedMailboxes = _mailboxes.ToArray().Except(newMailboxList).ToList();
            return true;
        }


        private async Task UpdateMailboxesIfNeeded()
        {
            if (TryGetMailboxesListChanges(out var newMailboxes, out var newlyAddedMailboxes, out var removedMailboxes))
            {
                _serviceLogger.LogThreadInfoMessage("IMAP | Configuration updated, mailbox changes found, starting mailboxes refresh...");

                // The stored list is replaced before the refresh starts, so an update that arrives
                // meanwhile diffs against the new list.
                _mailboxes = newMailboxes.ToList();

                if (newlyAddedMailboxes.Count > 0)
                {
                    await RefreshMailboxes(newlyAddedMailboxes).ConfigureAwait(false);
                }

                _lastDataBaseWrite = DateTime.Now;
            }
            else
            {
                // Also reached when no tenant mailbox list is configured.
                _serviceLogger.LogThreadInfoMessage("IMAP | Configuration updated, no mailbox changes found");
            }
        }


        public Task<bool> HasMailFolderChanged(int id)
        {
            bool rv = false;

            // True while the last write is later than the last read recorded by
            // GetMailMessages(folderIds). The answer is the same for every folder id.
            if (_lastDataBaseWrite > _lastDataBaseRead)
            {
                rv = true;
            }

            return Task.FromResult(rv);
        }


        public DateTime LastWrite()
        {
            return _lastDataBaseWrite;
        }


        /// <summary>
        /// Single-column row type. sqlite-net maps the FileName column of any SELECT onto it by
        /// name, so queries on MailMessage and on DeletedFile can share it.
        /// </summary>
        private class MailMessageFileNameRow
        {
            public string FileName { get; set; }
        }
    }
}
