namespace GaldaTro.Orilla.Common.Models.Protocols
{
    /// <summary>
    /// The kinds of frame exchanged between a vessel server and the shore server. The comment on
    /// each member gives the direction and the payload.
    /// </summary>
    public enum MpxFrameType : byte
    {
        /// <summary>
        /// Vessel to shore: the authentication blob (32-byte SHA-256 of the credentials, then the
        /// UTF-8 JSON of the machine information).
        /// </summary>
        Authenticate = 1,

        /// <summary>
        /// Shore to vessel: one byte AuthenticationResult, then one byte that is 1 when the
        /// vessel's configuration changed on shore and should be downloaded.
        /// </summary>
        AuthenticationResult = 2,

        /// <summary>
        /// Both ways: the UTF-8 JSON object file name → size of the files the sender has queued
        /// for the queue of the channel (0 = priority, 1 = normal).
        /// </summary>
        Catalog = 3,

        /// <summary>
        /// Sender to receiver: 8-byte file size, then the UTF-8 file name.
        /// </summary>
        FileStart = 4,

        /// <summary>
        /// Receiver to sender: the 8-byte position to continue from (the size of the part the
        /// receiver already holds).
        /// </summary>
        FileResume = 5,

        /// <summary>
        /// Sender to receiver: the next bytes of the file.
        /// </summary>
        FileData = 6,

        /// <summary>
        /// Sender to receiver: the 4-byte CRC-32 of the whole file.
        /// </summary>
        FileEnd = 7,

        /// <summary>
        /// Receiver to sender: one byte, 1 when the file was stored, 0 when it was rejected.
        /// </summary>
        FileAck = 8,

        /// <summary>
        /// Both ways: a JSON message, compressed.
        /// </summary>
        Message = 9,

        /// <summary>
        /// Both ways: no payload; sent when nothing else was sent for a while.
        /// </summary>
        Ping = 10,

        /// <summary>
        /// Vessel to shore: no payload; asks whether the shore has anything left to send.
        /// </summary>
        IdleQuery = 11,

        /// <summary>
        /// Shore to vessel: one byte, 1 when the shore has nothing left to send, 0 when it has.
        /// </summary>
        Idle = 12,

        /// <summary>
        /// Both ways: one byte MpxSocketDisconnectReason; the sender closes the connection.
        /// </summary>
        End = 13
    }
}
