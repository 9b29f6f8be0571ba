/*
 * Keeps the server's settings in one JSON file in the vessel root folder, loaded once on first use
 * of Default and written back by Save.
 */
using FrameworkClasses.Helpers;
using System.IO;
using System.Text;
using GaldaTro.Orilla.Common.Helpers;

namespace GaldaTro.Orilla.Vessel.Server
{
    public class Settings
    {
        private const string FileName = "GaldaTro.Orilla.Vessel.Server.Settings.json";
        private static readonly string FileFolder = OrillaFileSystemHelpers.GetOrillaVesselRootFolder();
        private static Settings _default;
        private readonly object _syncRoot = new object();
        
        private Settings() 
        {
            // Defaults
            this.AutoScroll = true;
        }
        
        public uint TerminalProfileId { get; set; }
        public string[] CategoryFilter { get; set; }
        public bool ShowDebugMessages { get; set; }
        public bool AutoScroll { get; set; }
        public bool BackupModeActive { get; set; }

        /// <summary>
        /// The first read loads from disk; later reads return that same instance, so the file is
        /// not read again.
        /// </summary>
        public static Settings Default => _default ?? (_default = Load());

        public void Save()
        {
            lock (_syncRoot)
            {
                var filePath = Path.Combine(FileFolder, FileName);
                SerializationHelpers.ToJsonFile(this, filePath, true);
            }
        }

        private static Settings Load()
        {
            var filePath = Path.Combine(FileFolder, FileName);
            if (File.Exists(filePath))
            {
                // A missing file yields fresh defaults with AutoScroll on; an existing file's
                // values come from the deserializer.
                return SerializationHelpers.FromJson<Settings>(File.ReadAllText(filePath, Encoding.UTF8));
            }
            return new Settings();
        }
    }
}
