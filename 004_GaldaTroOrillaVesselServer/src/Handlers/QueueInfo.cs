namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    /// <summary>
    /// Number of messages and total size of a message queue.
    /// </summary>
    public class QueueInfo
    {
        /// <summary>
        /// Size is a long so large totals do not overflow, while the count stays an int.
        /// </summary>
        public int NumberOfMessages { get; set; }

        public long Size { get; set; }
    }
}
