/*
 * Supplies the about information for the tray agent's about dialog and saves it as a JSON file in
 * the assembly root directory. Callers with settings get it from the settings' configuration.
 * Without settings it falls back to the saved file and then to an empty default object before the
 * dialog opens.
 */
using System.IO;
using System.Windows;
using GaldaTro.Orilla.Common;
using GaldaTro.Orilla.Common.Models.Configuration;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Vessel.Server.Handlers;

namespace GaldaTro.Orilla.Vessel.Server.TrayAgent
{
    using Settings = GaldaTro.Orilla.Vessel.Server.Handlers.Settings;
    internal static class AboutInfoHelper
    {
        /// <summary>
        /// Only a file name; saving and loading both join it to the same assembly root directory,
        /// so the two paths match.
        /// </summary>
        private const string AboutInfoFileName = "GaldaTro.Orilla.Vessel.Server.TrayAgent.AboutInfo.json";

        public static void SaveAboutInfo(OrillaVesselServerConfigurationAboutInfo aboutInfo)
        {
            var aboutInfoFilePath = Path.Combine(EnvironmentHelper.GetAssemblyRootDirectory(), AboutInfoFileName);

            SerializationHelpers.ToJsonFile(aboutInfo, aboutInfoFilePath);
        }

        private static OrillaVesselServerConfigurationAboutInfo LoadAboutInfo()
        {
            var aboutInfoFilePath = Path.Combine(EnvironmentHelper.GetAssemblyRootDirectory(), AboutInfoFileName);

            // A missing file, or JSON that fails to parse (caught below), yields null, which
            // GetAboutInfo replaces with the default.
            if (File.Exists(aboutInfoFilePath) == false)
                return null;

            try
            {
                return SerializationHelpers.FromJson<OrillaVesselServerConfigurationAboutInfo>(File.ReadAllText(aboutInfoFilePath));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a new empty instance on each access, so callers never share one default object.
        /// </summary>
        public static OrillaVesselServerConfigurationAboutInfo DefaultAboutInfo => new OrillaVesselServerConfigurationAboutInfo();

        public static OrillaVesselServerConfigurationAboutInfo GetAboutInfo(Settings settings)
        {
            if (settings != null)
                return settings.Configuration.AboutInfo;

            return LoadAboutInfo() ?? DefaultAboutInfo;
        }

        public static void ShowAboutWindow(Settings settings, Window owner = null)
        {
            ((App) Application.Current).CloseSplashScreen();

            var aboutWindow = new AboutWindow(GetAboutInfo(settings));

            if (owner != null)
                aboutWindow.Owner = owner;

            aboutWindow.ShowDialog();
        }
    }
}
