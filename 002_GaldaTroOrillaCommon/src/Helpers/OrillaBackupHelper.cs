/*
 * Packs a file into a Base64 backup message and writes such a message back to disk under a
 * time-stamped name.
 */
using System;
using GaldaTro.Orilla.Common.Models.Messages;
using FrameworkClasses.Helpers;
using System.IO;

namespace GaldaTro.Orilla.Common.Helpers
{
    public class OrillaBackupHelper
    {
        /// <summary>
        /// The whole file is read into memory, and TimeStamp is the UTC moment the message is
        /// built, not the file's own write time.
        /// </summary>
        public static BackupMessagePayload CreateBackupMessageFromFile(string FullPath)
        {

            FileInfo fi = new FileInfo(FullPath);

            byte[] bytes = File.ReadAllBytes(FullPath);

            
            BackupMessagePayload ret = new BackupMessagePayload()
            {
                FileData = Convert.ToBase64String(bytes),
                FileName = fi.Name,
                TimeStamp = DateTime.UtcNow
            };

            return ret;
        }
        public static void SaveFileFromBackupMessage(string Folder, BackupMessagePayload payload)
        {
            FileSystemHelpers.ForciblyPrepareTargetDirectory(Folder);
            // Path.GetFileName drops any folder part of the payload name so the file lands inside
            // Folder; with a year-to-second prefix, two backups of one name within a second
            // overwrite each other.
            string FullPath = Path.Combine(Folder, payload.TimeStamp.ToString("yyyyMMddHHmmss-") + Path.GetFileName(payload.FileName));


            File.WriteAllBytes(FullPath, Convert.FromBase64String(payload.FileData));

        }

    }
}
