using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GaldaTro.Orilla.Vessel.Server.Imap.Helpers;
using GaldaTro.Orilla.Vessel.Server.Imap.Models;

namespace GaldaTro.Orilla.Vessel.Server.Imap.MailboxHelper
{
    public partial class SqliteMailboxHelper
    {
        /// <summary>
        /// Finds the folder of a configured mailbox by its path, creating it and its missing
        /// parents when it does not exist.
        /// </summary>
        public async Task<MailFolder> FindFolder(long mailboxUid, string folder)
        {
            var tenant = _configuration.Tenant;
            var user = new ImapUser(tenant, tenant.Mailboxes.First(m => m.MailboxUid == mailboxUid));
            var item = await new ImapFolderHelper(this).GetOrAddParentFolder(user, folder).ConfigureAwait(false);

            return item.MailFolder;
        }


        /// <summary>
        /// Deletes the messages flagged as deleted in every configured mailbox, with their files
        /// once no other row refers to them.
        /// </summary>
        public async Task Expunge()
        {
            var tenant = _configuration.Tenant;
            var deleted = await _db.QueryAsync<MailMessage>("SELECT * FROM MailMessage WHERE Flags LIKE '%Deleted%'").ConfigureAwait(false);

            var pending = new List<PendingDelete>();
            foreach (var mailbox in tenant.Mailboxes.ToArray())
            {
                var user = new ImapUser(tenant, mailbox);
                pending.AddRange(deleted.Where(m => m.MailboxUid == mailbox.MailboxUid).Select(m => new PendingDelete { Message = m, User = user }));
            }

            pending.ForEach(p => LogMessageAction(MessageAction.DbDelete, p.Message));
            if (!await ApplyChanges(new List<MailMessage>(), pending).ConfigureAwait(false))
            {
                throw new Exception("Could not expunge the deleted messages");
            }
        }
    }
}
