/*
 * Holds the tray agent's settings as a lazily created singleton read from a JSON file in the
 * application's base directory. The first Instance call loads the file under a lock with a double
 * null check. A missing, unreadable or empty file yields default settings instead of an error.
 * Save writes the current public properties back to the same file and logs failures to the
 * console.
 */
using Newtonsoft.Json;

namespace GaldaTro.Orilla.Vessel.Server.TrayAgent
{
    public class TrayAgentSettings
    {
        /// <summary>
        /// Newtonsoft writes enums as numbers by default, so reordering these members changes how
        /// saved files are read; Error, value 0, is the default when nothing is loaded.
        /// </summary>
        public enum TrayNotificationLevel
        {
            Error,
            Warning,
            Disabled
        }

        private static string GetFilePath()
        {
            return System.AppDomain.CurrentDomain.BaseDirectory + "\\GaldaTro.Orilla.Vessel.Server.TrayAgent.Settings.json";
        }

        /// <summary>Singleton.</summary>
        private static TrayAgentSettings _instance;

        /// <summary>Thread-safety object used in implementing the singleton pattern.</summary>
        private static readonly object InstanceLock = new object();

        /// <summary>Gets a singleton instance of this object.</summary>
        public static TrayAgentSettings Instance
        {
            get
            {
                if (_instance == null)
                {
                    // thread-safety
                    lock (InstanceLock)
                    {
                        // Checked again inside the lock, so two threads that both pass the outer
                        // check do not both load the file.
                        if (_instance == null)
                        {
                            try
                            {
                                using (System.IO.StreamReader reader = System.IO.File.OpenText(GetFilePath()))
                                {
                                    // Deserialize returns null for an empty file, and the fallback
                                    // turns that into default settings.
                                    _instance =
                                        new JsonSerializer().Deserialize(reader, typeof(TrayAgentSettings))
                                            as TrayAgentSettings ?? new TrayAgentSettings();
                                }
                            }
                            catch (System.Exception exception)
                            {
                                System.Console.WriteLine(
                                    "Caught exception during loading of TrayAgentSettings exception[" +
                                    exception.Message + "] stacktrace:\n" + exception.StackTrace);
                                // A failed load is not retried; the default instance stays for the
                                // life of the process.
                                _instance = new TrayAgentSettings();
                            }
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Gets or sets the notification level (ERROR, WARNING, DISABLED).
        /// </summary>
        public TrayNotificationLevel NotificationLevel { get; set; }

        /// <summary>
        /// Saves the current settings.
        /// </summary>
        public void Save()
        {
            try
            {
                // CreateText replaces any existing file. On failure the message is logged and the
                // settings in memory stay unchanged.
                using (System.IO.StreamWriter writer =
                    System.IO.File.CreateText(GetFilePath()))
                {
                    new JsonSerializer().Serialize(writer, this);
                }
            }
            catch (System.Exception exception)
            {
                System.Console.WriteLine("Caught exception during saving of TrayAgentSettings exception[" +
                                         exception.Message + "] stacktrace:\n" + exception.StackTrace);
            }
        }
    }
}
