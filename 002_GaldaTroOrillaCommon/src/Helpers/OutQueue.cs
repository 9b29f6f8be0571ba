/*
 * Picks the "normal" or "priority" outbound queue name for a message file, based on its size and,
 * when configured, the priority read from the message.
 */
using System.IO;
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Common.Helpers
{
    public static class OutQueue
    {
        public const string Normal = "normal";
        public const string Priority = "priority";

        /// <summary>
        /// Without settings, files of up to 200,000 bytes go to priority. With settings, a negative
        /// priority_maximum_size turns the size limit off, and message priorities above 3 go to
        /// normal. For example, a 150,000-byte file with a maximum of 100,000 goes to normal.
        /// </summary>
        public static string DetermineOutQueue(FileInfo fileInfo, OrillaVesselServerConfigurationTenantMailboxPrioritySettings prioritySettings = null)
        {
            var msg = fileInfo.FullName;

            if (prioritySettings == null)
            {
                return fileInfo.Length <= 200000 ? Priority : Normal;
            }

            if (prioritySettings.priority_maximum_size >= 0 && fileInfo.Length > prioritySettings.priority_maximum_size)
            {
                return Normal;
            }

            if (prioritySettings.use_message_priority && (int)OrillaEmailHelpers.GetPriorityFromMessage(msg) > 3)
            {
                return Normal;
            }

            return Priority;
        }
    }
}
