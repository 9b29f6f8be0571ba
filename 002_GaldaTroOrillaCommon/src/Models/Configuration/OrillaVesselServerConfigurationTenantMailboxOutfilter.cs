namespace GaldaTro.Orilla.Common.Models.Configuration
{
    /// <summary>
    /// The sending limit of a mailbox for one cycle. A limit of zero or less is not enforced.
    /// </summary>
    public class OrillaVesselServerConfigurationTenantMailboxOutfilter
    {
        /// <summary>
        /// Name of the limit cycle (e.g. "daily" or "monthly"); only shown in bounce texts
        /// </summary>
        public string cycle { get; set; }

        /// <summary>
        /// Maximum number of bytes per cycle
        /// </summary>
        public long limit_bytes { get; set; }

        /// <summary>
        /// Maximum number of messages per cycle
        /// </summary>
        public int limit_messages { get; set; }
    }
}
