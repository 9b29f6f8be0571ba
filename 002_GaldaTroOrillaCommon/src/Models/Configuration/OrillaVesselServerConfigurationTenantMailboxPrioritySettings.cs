namespace GaldaTro.Orilla.Common.Models.Configuration
{
    /// <summary>
    /// How a mailbox's outgoing messages are split between the priority and the normal out queue
    /// (see OutQueue.DetermineOutQueue).
    /// </summary>
    public class OrillaVesselServerConfigurationTenantMailboxPrioritySettings
    {
        /// <summary>
        /// Messages larger than this many bytes go to the normal queue. A negative value (the
        /// default) sets no size limit.
        /// </summary>
        public long priority_maximum_size { get; set; } = -1;

        /// <summary>
        /// When set, messages whose X-Priority is below normal (4 or 5) go to the normal queue
        /// </summary>
        public bool use_message_priority { get; set; }
    }
}
