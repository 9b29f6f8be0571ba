using LumiSoft.Net.IMAP.Server;
using GaldaTro.Orilla.Vessel.Server.Imap.Enums;
using SQLite;
using System;
using System.Linq;

namespace GaldaTro.Orilla.Vessel.Server.Imap.Models
{
    /// <summary>
    /// The database Id doubles as the IMAP UID given to LumiSoft.
    /// </summary>
    public class MailMessage : ImapFlaggable
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Indexed] public long MailboxUid { get; set; }
        [Indexed] public int FolderId { get; set; }
        /// <summary>
        /// .content.msg file name (with extension)
        /// </summary>
        [Indexed] public string FileName { get; set; }
        public DateTime InternalDate { get; set; }
        public int Size { get; set; }
        public DateTime HeaderDate { get; set; }
        public string HeaderSubject { get; set; }
        public string HeaderTo { get; set; }
        public string HeaderFrom { get; set; }
        [Indexed] public string HeaderMessageId { get; set; }
        public string HeaderBcc { get; set; }
        public string HeaderCc { get; set; }

        public IMAP_MessageInfo GetImapMessageInfo()
        {
            return new IMAP_MessageInfo(this.FileName, this.Id, this.GetFlags().ToArray(), this.Size, this.InternalDate);
        }

        /// <summary>
        /// Copies fields only; MailMessage holds strings and value types, so the copy can be edited
        /// without touching the cached instance's scalars.
        /// </summary>
        public MailMessage ShallowCopy()
        {
            return (MailMessage)this.MemberwiseClone();
        }

        #region Machine Folder
        /// <summary>
        /// Stored as int for SQLite; cast unchecked to ImapMachineFolder, so unknown values surface
        /// only in GetFullFilePath.
        /// </summary>
        public int MachineFolder { get; set; }

        /// <summary>
        /// Retrieves the machine folder the message is located in.
        /// Allows retrieving of the message file without changing the FolderId of the message.
        /// </summary>
        public ImapMachineFolder GetMachineFolder()
        {
            return (ImapMachineFolder)this.MachineFolder;
        }

        /// <summary>
        /// Sets the machine folder the message file is located in.
        /// </summary>
        public void SetMachineFolder(ImapMachineFolder machineFolder)
        {
            this.MachineFolder = (int)machineFolder;
        }

        /// <summary>
        /// Retrieves a message's full file path
        /// </summary>
        public string GetFullFilePath(ImapUser user)
        {
            // The file's location depends on MachineFolder, not FolderId, so a message can move
            // between IMAP folders without its file moving.
            var machineFolder = this.GetMachineFolder();
            switch (machineFolder)
            {
                case ImapMachineFolder.Inbox:
                    return user.GetInboxFolder() + @"\" + this.FileName + ".content.msg";

                case ImapMachineFolder.Imap:
                    return user.GetImapFolder() + @"\" + this.FileName + ".eml";

                default:
                    throw new ArgumentOutOfRangeException("Couldn't find MachineFolder [" + machineFolder.ToString() + "]");
            }
        }
        #endregion
    }
}
