namespace GaldaTro.Orilla.Common.Models.Messages
{
    /// <summary>
    /// The size fields are nullable so that a drive whose sizes cannot be read, such as one that is
    /// not ready, can still be reported.
    /// </summary>
    public class DriveInfo
    {
        /// <summary>
        /// The name of the drive.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// DriveType, e.g. <b>LocalDisk</b>
        /// </summary>
        public string DriveType { get; set; }

        /// <summary>
        /// DriveFormat, e.g. <b>NTFS</b>
        /// </summary>
        public string DriveFormat { get; set; }

        /// <summary>
        /// AvailableFreeSpace
        /// </summary>
        public long? AvailableFreeSpace { get; set; }

        /// <summary>
        /// TotalFreeSpace
        /// </summary>
        public long? TotalFreeSpace { get; set; }

        /// <summary>
        /// Gets the total size of storage space on the drive.
        /// </summary>
        public long? TotalSize { get; set; }

        /// <summary>
        /// Gets the root directory of the drive.
        /// </summary>
        public string RootDirectory { get; set; }

        /// <summary>
        /// VolumeLabel
        /// </summary>
        public string VolumeLabel { get; set; }
    }
}
