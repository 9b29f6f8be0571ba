/*
 * Installs, uninstalls, starts and stops the service from its own executable. The service name is
 * kept in the executable's appSettings key "Servicename", defaulting to ORILLA_VESSEL_SERVER, and
 * ProjectInstaller reads the same setting. InstallMe first stops and removes any existing
 * registration and optionally stores a new name. It then runs the installer on this executable,
 * sets sc failure-restart actions and starts the service.
 */
namespace GaldaTro.Orilla.Vessel.Server.Service
{
    using System;
    using System.Configuration;
    using System.Configuration.Install;
    using System.Diagnostics;
    using System.Reflection;
    using System.ServiceProcess;

    using GaldaTro.Orilla.Common;

    public static class SelfInstaller
    {
        /// <summary>
        /// Location of the running assembly, passed to the installer helper as the executable to
        /// register.
        /// </summary>
        private static readonly string _ExePath = Assembly.GetExecutingAssembly().Location;

        public static bool InstallMe(string serviceName)
        {
            // The uninstall result is ignored, so a first install with nothing registered still
            // proceeds.
            UninstallMe();

            // The name is saved before InstallHelper runs so that ProjectInstaller's constructor
            // reads the new value.
            if (string.IsNullOrWhiteSpace(serviceName) == false)
            {
                SetServiceName(serviceName);
            }

            try
            {
                ManagedInstallerClass.InstallHelper(new[] { _ExePath });
            }
            catch
            {
                // Installer errors are swallowed; the caller only sees false and no configuration
                // or start happens.
                return false;
            }

            SetServiceConfiguration();
            StartService(SelfInstaller.GetServiceName(), 15000);

            return true;
        }

        public static void StopService(string serviceName, int timeoutMilliseconds)
        {
            try
            {
                var service = new ServiceController(serviceName);
                var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Stop();
                // A missing service, a failed stop or an expired timeout throws and is swallowed,
                // so callers can't tell whether the service stopped.
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            catch
            {
            }
        }

        public static void StartService(string serviceName, int timeoutMilliseconds)
        {
            try
            {
                var service = new ServiceController(serviceName);
                var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Start();
                // As with StopService, every failure here is silent.
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch
            {
            }
        }

        private static void SetServiceConfiguration()
        {
            try
            {
                // Quotes are removed and trailing backslashes trimmed so the name stays intact
                // inside the quoted sc argument.
                var serviceName = GetServiceName().Replace("\"", string.Empty).TrimEnd('\\');
                // Resets the failure count after 300 seconds of running and restarts the service
                // 10 seconds after each of the first three failures.
                Process.Start("sc", $"failure \"{serviceName}\" reset= 300 actions= restart/10000/restart/10000/restart/10000");
            }
            catch { }
        }

        public static string GetServiceName()
        {
            // Reads the config file that belongs to the executable holding ProjectInstaller, not
            // the caller's.
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(Assembly.GetAssembly(typeof(ProjectInstaller)).Location);

            if (config.AppSettings.Settings["Servicename"] != null)
            {
                return config.AppSettings.Settings["Servicename"].Value;
            }

            return "ORILLA_VESSEL_SERVER";
        }

        public static void SetServiceName(string serviceName)
        {
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(Assembly.GetAssembly(typeof(ProjectInstaller)).Location);

            if (config.AppSettings.Settings["Servicename"] != null)
            {
                // Names are stored upper-cased, e.g. "vessel2" becomes "VESSEL2"; a null name
                // throws here.
                config.AppSettings.Settings["Servicename"].Value = serviceName.ToUpper();
                config.Save();
            }
            else
            {
                config.AppSettings.Settings.Add(new KeyValueConfigurationElement("Servicename", serviceName.ToUpper()));
                config.Save();
            }
        }

        public static bool UninstallMe()
        {
            // Waits up to 15 s for the service to stop before unregistering it.
            StopService(GetServiceName(), 15000);

            try
            {
                ManagedInstallerClass.InstallHelper(new[] { "/u", _ExePath });
            }
            catch
            {
                return false;
            }

            return true;
        }

    }
}
