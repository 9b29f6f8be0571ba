/*
 * Carries a named file's content as a string, together with a timestamp.
 */
using GaldaTro.Orilla.Common.Models.Configuration;
using System;

namespace GaldaTro.Orilla.Common.Models.Messages
{
    public class BackupMessagePayload
    {
        public string FileName { get; set; }

        public DateTime TimeStamp { get; set; }

        public string FileData { get; set; }
    }
}
