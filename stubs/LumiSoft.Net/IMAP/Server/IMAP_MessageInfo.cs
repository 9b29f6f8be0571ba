// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: the server's view of one message of the selected mailbox.

using System;

namespace LumiSoft.Net.IMAP.Server
{
    /// <summary>
    /// One message of the selected mailbox as the session sees it. Its sequence number is its position in the
    /// session's list, which is kept in ascending UID order.
    /// </summary>
    public class IMAP_MessageInfo
    {
        /// <summary>
        /// Initializes the message info.
        /// </summary>
        /// <param name="id">Storage id of the message (not used by the protocol).</param>
        /// <param name="uid">UID.</param>
        /// <param name="flags">Flags without their backslash ("Seen", "Deleted", keywords).</param>
        /// <param name="size">RFC822.SIZE in octets.</param>
        /// <param name="internalDate">INTERNALDATE.</param>
        public IMAP_MessageInfo(string id, long uid, string[] flags, int size, DateTime internalDate)
        {
            this.UID = uid;
            this.Flags = flags ?? new string[0];
            this.Size = size;
            this.InternalDate = internalDate;
        }

        /// <summary>
        /// Gets the UID.
        /// </summary>
        public long UID { get; }

        /// <summary>
        /// Gets the flags, without their backslash.
        /// </summary>
        public string[] Flags { get; internal set; }

        /// <summary>
        /// Gets the size in octets.
        /// </summary>
        internal int Size { get; }

        /// <summary>
        /// Gets the internal date.
        /// </summary>
        internal DateTime InternalDate { get; }
    }
}
