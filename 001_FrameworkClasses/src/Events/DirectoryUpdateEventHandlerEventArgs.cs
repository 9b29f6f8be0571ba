using System;
using System.IO;

namespace FrameworkClasses.Events
{
    /// <summary>The arguments of the "directory available after a change" event of <see cref="WatchedFileUpdateEventHandlerProperty"/>.</summary>
    public class DirectoryUpdateEventHandlerEventArgs : EventArgs
    {
        /// <summary>Create a new instance of this class.</summary>
        /// <param name="directoryInfo">The directory that was created or renamed.</param>
        public DirectoryUpdateEventHandlerEventArgs(DirectoryInfo directoryInfo)
        {
            this.DirectoryInfo = directoryInfo;
        }

        /// <summary>The directory that was created or renamed.</summary>
        public DirectoryInfo DirectoryInfo { get; private set; }
    }
}
