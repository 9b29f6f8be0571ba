using System;
using System.Collections.Generic;

namespace GaldaTro.Orilla.Common.Models.Messages
{
    /// <summary>
    /// Each state has its own timestamp of the last change; a null timestamp means it was never
    /// changed.
    /// </summary>
    public class MessageInfo
    {
        public string MessageId { get; set; }

        /// <summary>
        /// Read State ( read or not )
        /// </summary>
        public bool Read { get; set; }

        public DateTime? ReadUpdatedOn { get; set; }

        /// <summary>
        /// Flagged state
        /// </summary>
        public bool Flagged { get; set; }

        public DateTime? FlaggedUpdatedOn { get; set; }

        /// <summary>
        /// Generic Metadata store - Key Value
        /// </summary>
        public Dictionary<string, string> Metadata { get; set; }

        /// <summary>
        /// Holds, for each metadata key, when it last changed.
        /// </summary>
        public Dictionary<string, DateTime?> MetadataUpdatedOn { get; set; }

        public bool Deleted { get; set; }

        public DateTime? DeletedUpdatedOn { get; set; }
    }
}
