/*
 * Keeps one small JSON manifest per tenant and mailbox, stored in that mailbox's inbox folder,
 * which records when mailbox info was last synchronized. MailboxManifest is the serialized shape
 * and is always read and written as a whole file. MailboxManifests is a process-wide singleton
 * that builds the path, loads the file if it exists, and runs each read or read-modify-write under
 * a single lock. Two callers in this process therefore cannot interleave a load and a save. Reads
 * return null until the first save has created the file.
 */
using System;
using System.IO;

using FrameworkClasses.Helpers;

using GaldaTro.Orilla.Common.Helpers;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    public class MailboxManifest
    {
        public long MailboxUid { get; set; }
        public DateTime? MailboxInfoUpdatedOn { get; set; }

        public static MailboxManifest Load(string path)
        {
            var json = File.ReadAllText(path);

            return json.FromJson<MailboxManifest>();
        }

        public void Save(string path)
        {
            this.ToJsonFile(path, true);
        }
    }

    internal class MailboxManifests
    {
        /// <summary>
        /// Created once by the static constructor, so every caller shares the same lock.
        /// </summary>
        private static readonly MailboxManifests _Instance;

        static MailboxManifests()
        {
            _Instance = new MailboxManifests();
        }

        /// <summary>
        /// One lock covers all tenants and mailboxes, not one lock per file.
        /// </summary>
        private readonly object _syncRoot = new object();

        private MailboxManifests()
        {
        }

        public static MailboxManifests Instance => _Instance;

        /// <summary>
        /// The file name is fixed, so each inbox folder holds at most one manifest.
        /// </summary>
        private static string GetPath(long tenantUid, long mailboxUid)
        {
            var tenantMailboxInboxFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantInboxFolder(tenantUid, mailboxUid);
            var path = Path.Combine(tenantMailboxInboxFolder, "mailbox.manifest.json");

            return path;
        }

        private static MailboxManifest? TryLoadMailboxManifest(long tenantUid, long mailboxUid)
        {
            var path = GetPath(tenantUid, mailboxUid);
            // A missing file means nothing has been recorded yet. It is reported as null, not as
            // an error.
            if (!File.Exists(path))
            {
                return null;
            }

            var mailboxManifest = MailboxManifest.Load(path);

            return mailboxManifest;
        }

        private static void SaveMailboxManifest(long tenantUid, long mailboxUid, MailboxManifest mailboxManifest)
        {
            var path = GetPath(tenantUid, mailboxUid);
            mailboxManifest.Save(path);
        }

        public void SetMessageInfoUpdatedOn(long tenantUid, long mailboxUid, DateTime value)
        {
            lock (_syncRoot)
            {
                // If no file exists, a new manifest is created with only the mailbox uid set. If
                // one exists, its stored MailboxUid is kept as loaded.
                var mailboxManifest = TryLoadMailboxManifest(tenantUid, mailboxUid) ?? new MailboxManifest
                {
                    MailboxUid = mailboxUid,
                };

                // Only the timestamp changes, and the whole manifest is written back while the
                // lock is still held.
                mailboxManifest.MailboxInfoUpdatedOn = value;

                SaveMailboxManifest(tenantUid, mailboxUid, mailboxManifest);
            }
        }

        public DateTime? TryGetMessageInfoLastUpdated(long tenantUid, long mailboxUid)
        {
            DateTime? ret;

            // Taking the same lock as the setter keeps this read from overlapping a save made in
            // this process.
            lock (_syncRoot)
            {
                var mailboxManifest = TryLoadMailboxManifest(tenantUid, mailboxUid);
                ret = mailboxManifest?.MailboxInfoUpdatedOn;
            }

            return ret;
        }
    }
}
