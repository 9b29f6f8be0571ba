/*
 * SQLite row for one mail folder with an auto-increment Id, inheriting its "|"-joined flag string
 * from ImapFlaggable.
 */
using SQLite;

namespace GaldaTro.Orilla.Vessel.Server.Imap.Models
{
    public class MailFolder : ImapFlaggable
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int? ParentId { get; set; }
        public long MailboxUid { get; set; }
        public string Name { get; set; }
        public bool IsSubscribed { get; set; }
    }
}
