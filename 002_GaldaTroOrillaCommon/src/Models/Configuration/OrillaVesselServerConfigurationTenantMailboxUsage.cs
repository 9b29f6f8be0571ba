namespace GaldaTro.Orilla.Common.Models.Configuration
{
    /// <summary>
    /// What a mailbox has sent in the current limit cycle, as reported by the mail API's limits
    /// endpoint.
    /// </summary>
    public class OrillaVesselServerConfigurationTenantMailboxUsage
    {
        /// <summary>
        /// Number of messages sent in the current cycle
        /// </summary>
        public int messages { get; set; }

        /// <summary>
        /// Number of bytes sent in the current cycle
        /// </summary>
        public long bytes { get; set; }
    }
}
