using System;
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Common
{
    public static class MessageIdGenerator
    {
        /// <summary>
        /// Method used to generate unique outgoing messageIds
        /// </summary>
        /// <param name="tenant"></param>
        /// <returns></returns>
        public static string GenerateMessageId(OrillaVesselServerConfigurationTenant tenant)
        {
            // Ticks plus a random int form the local part. The tenant uid in hex becomes the first
            // domain label, e.g. 255 gives "@ff.msgid.example".
            var dateAndTime = DateTime.UtcNow.Ticks;
            var messageId = new Random(Guid.NewGuid().GetHashCode()).Next();

            return string.Format("<{0}.{1}@{2:x}.{3}>", dateAndTime, messageId, tenant.TenantUid, "msgid.example");
        }

		/// <summary>
		/// Method used to generate unique outgoing messageIds
		/// </summary>
		/// <param name="tenantUid"></param>
		/// <returns></returns>
		public static string GenerateMessageId(long tenantUid)
		{
			var dateAndTime = DateTime.UtcNow.Ticks;
			var messageId = new Random(Guid.NewGuid().GetHashCode()).Next();

			return string.Format("<{0}.{1}@{2:x}.{3}>", dateAndTime, messageId, tenantUid, "msgid.example");
		}
	}
}
