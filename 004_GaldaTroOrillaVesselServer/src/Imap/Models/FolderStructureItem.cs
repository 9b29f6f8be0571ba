/*
 * Pairs a folder's full path and nesting depth with its stored MailFolder.
 */
namespace GaldaTro.Orilla.Vessel.Server.Imap.Models
{
    public class FolderStructureItem
    {
        public string FullPath { get; set; }
        public int PathDepth { get; set; }
        public MailFolder MailFolder { get; set; }
    }
}
