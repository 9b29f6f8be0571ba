/*
 * Bundles the server configuration with a terminal profile id, a category filter and flags for
 * debug messages, auto-scroll and backup mode.
 */
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    public class Settings
    {
        /// <summary>
        /// Leaves Configuration and CategoryFilter null, TerminalProfileId 0 and every flag false.
        /// </summary>
        public Settings()
        {

        }

        public Settings(OrillaVesselServerConfiguration configuration, uint terminalProfileId, string[] categoryFilter, bool showDebugMessages, bool autoScroll, bool backupModeActive)
        {
            this.Configuration = configuration;
            this.TerminalProfileId = terminalProfileId;
            // The caller's array is stored by reference, so later changes to it show here.
            this.CategoryFilter = categoryFilter;
            this.ShowDebugMessages = showDebugMessages;
            this.AutoScroll = autoScroll;
            this.BackupModeActive = backupModeActive;
        }

        public OrillaVesselServerConfiguration Configuration { get; set; }

        public uint TerminalProfileId { get; set; }

        public string[] CategoryFilter { get; set; }

        public bool ShowDebugMessages { get; set; }

        public bool AutoScroll { get; set; }

        public bool BackupModeActive { get; set; }
    }
}
