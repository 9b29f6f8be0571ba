using FrameworkClasses.Events;
using System;

namespace GaldaTro.Orilla.Vessel.Server.Imap
{
    public class ImapEventHub
    {
        public delegate void ImapFileChangeEvent(string filePath);

        /// <summary>
        /// Determines whether a mail can be deleted.
        /// </summary>
        public Func<string, bool> PreserveBeforeDelete;
        
        public event ImapFileChangeEvent OnFileCreated;
        public event ImapFileChangeEvent OnFileDeleted;

        public void FileCreated(string filePath)
        {
            this.OnFileCreated?.Invoke(filePath);
        }

        public void FileDeleted(string filePath)
        {
            this.OnFileDeleted?.Invoke(filePath);
        }

        /// <summary>
        /// With no PreserveBeforeDelete handler set, deletion is allowed by default (true).
        /// </summary>
        public bool FileDeleting(string messageFilePath)
        {
            return this.PreserveBeforeDelete?.Invoke(messageFilePath) ?? true;
        }

        /// <summary>
        /// Only files created under 15 seconds ago raise FileCreated, so changes to older files are
        /// ignored here.
        /// </summary>
        public void OnOrillaFileAvailableAfterChange(object sender, FileUpdateEventHandlerEventArgs e)
        {
            //!C! Determines how fresh the file should be in order to trigger the FileCreated event here.
            TimeSpan timeDifference = DateTime.UtcNow - e.FileInfo.CreationTimeUtc;
            // Creation time is compared against UtcNow in UTC so local time zone shifts do not
            // skew the age.
            if (timeDifference.TotalSeconds < 15) { this.FileCreated(e.FileInfo.FullName); }
        }

    }
}
