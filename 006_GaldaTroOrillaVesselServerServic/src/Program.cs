/*
 * Entry point: a first argument beginning with '-' or '/' installs or uninstalls the service
 * through SelfInstaller and exits. Anything else runs the process as a Windows service.
 */
namespace GaldaTro.Orilla.Vessel.Server.Service
{
    using System.ServiceProcess;

    internal static class Program
    {
        // The main entry point for the process
        private static void Main(string[] args)
        {
            // A lone "-" or "/" fails the length check and falls through to running the service.
            if (args != null && args.Length > 0 && args[0].Length > 1)
            {
                if (args[0][0] == '-' || args[0][0] == '/')
                {
                    var command = args[0].Substring(1).ToLower();

                    if (command == "install" || command == "i")
                    {
                        // An optional second argument becomes the service name; null keeps the
                        // name already configured.
                        var installAppId = args.Length > 1 ? args[1] : null;

                        SelfInstaller.InstallMe(installAppId);
                        return;
                    }

                    if (command == "uninstall" || command == "u")
                    {
                        SelfInstaller.UninstallMe();
                        return;
                    }

                    // Any other switch, e.g. "/x", exits without installing or running anything.
                    return;
                }
            }

            ServiceBase.Run(new ServiceBase[] { new VesselServerService() });
        }
    }
}
