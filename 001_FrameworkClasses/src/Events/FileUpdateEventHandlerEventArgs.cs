using System;
using System.IO;

namespace FrameworkClasses.Events
{
    /// <summary>The arguments of the "file available after a change" event of <see cref="WatchedFileUpdateEventHandlerProperty"/>.</summary>
    public class FileUpdateEventHandlerEventArgs : EventArgs
    {
        /// <summary>Create a new instance of this class.</summary>
        /// <param name="fileInfo">The file that became available.</param>
        public FileUpdateEventHandlerEventArgs(FileInfo fileInfo)
        {
            this.FileInfo = fileInfo;
        }

        /// <summary>The file that became available.</summary>
        public FileInfo FileInfo { get; private set; }
    }
}
