// Part of a small working replacement of the parts of a third-party mail library that the project calls,
// written from the callers: one resource of a QUOTA response.

using System.Globalization;

namespace LumiSoft.Net.IMAP
{
    /// <summary>
    /// One resource of a QUOTA response (RFC 2087): name, usage and limit.
    /// </summary>
    public class IMAP_Quota_Entry
    {
        private readonly string resourceName;
        private readonly long currentUsage;
        private readonly long maxUsage;

        /// <summary>
        /// Initializes the entry.
        /// </summary>
        /// <param name="resourceName">Resource, e.g. "STORAGE" (in units of 1024 octets).</param>
        /// <param name="currentUsage">Usage.</param>
        /// <param name="maxUsage">Limit.</param>
        public IMAP_Quota_Entry(string resourceName, long currentUsage, long maxUsage)
        {
            this.resourceName = resourceName;
            this.currentUsage = currentUsage;
            this.maxUsage = maxUsage;
        }

        /// <summary>
        /// Gets the entry as sent: "NAME usage limit".
        /// </summary>
        internal string ToWire()
        {
            return this.resourceName + " " + this.currentUsage.ToString(CultureInfo.InvariantCulture) + " " + this.maxUsage.ToString(CultureInfo.InvariantCulture);
        }
    }
}
