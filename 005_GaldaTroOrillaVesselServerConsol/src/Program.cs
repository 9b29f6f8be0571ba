/*
 * Runs the vessel server as a console process that only starts work once it holds a mutex. It
 * keeps retrying that lock every few seconds, and between attempts it stops the
 * ORILLA_VESSEL_SERVER Windows service or kills other console instances. When it gets the lock, it
 * builds the Ninject kernel, starts VesselServerProcessManager, and polls the keyboard until Q is
 * pressed, then shuts the manager down. _wasServiceRunning is set by StopService and read on both
 * exit paths of Main, so a service that was stopped to make room gets started again when the
 * console exits.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using AsyncSocketHandlerLib.Logging;
using FrameworkClasses.Helpers;
using Ninject;
using GaldaTro.Orilla.Common;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Vessel.Server.Console.IoC;
using GaldaTro.Orilla.Vessel.Server.Handlers;

namespace GaldaTro.Orilla.Vessel.Server.Console
{
    static class Program
    {
        /// <summary>
        /// Stays false unless StopService reached the service controller and saw the service
        /// running or start-pending.
        /// </summary>
        private static bool _wasServiceRunning;

        /// <summary>
        /// Returns true only when the current Windows identity is in the built-in Administrators
        /// role. Any exception gives false. The result is only used to add a hint to the failure
        /// message.
        /// </summary>
        private static bool IsUserAdministrator()
        {
            bool isAdmin;
            WindowsIdentity windowsIdentity = null;
            try
            {
                //get the currently logged in user
                windowsIdentity = WindowsIdentity.GetCurrent();
                var principal = new WindowsPrincipal(windowsIdentity);
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);

            }
            catch (UnauthorizedAccessException)
            {
                isAdmin = false;
            }
            catch (Exception)
            {
                isAdmin = false;
            }
            finally
            {
                windowsIdentity?.Dispose();
            }
            return isAdmin;
        }

        /// <summary>
        /// Kills every process with the console's process name except this one. Returns true if at
        /// least one Kill succeeded. Failures on individual processes are swallowed, and so is an
        /// InvalidOperationException while enumerating.
        /// </summary>
        private static bool StopOtherConsoleServer()
        {
            var isServiceStopped = false;
            // Stopping any console processes *
            try
            {
                var processName = "GaldaTro.Orilla.Vessel.Server.Console";
                var otherProcesses =
                    ProcessHelpers.GetProcessesByName(processName);

                foreach (var proc in otherProcesses)
                {
                    // This console matches its own process name, so it must skip itself or it
                    // would kill itself.
                    if (proc.Id == Process.GetCurrentProcess().Id) continue;

                    try
                    {
                        // kill stray console processes
                        System.Console.WriteLine(@"Stopping console process (PID {0})", proc.Id);
                        proc.Kill();
                        System.Console.WriteLine(@"Stopped console process.");
                        isServiceStopped = true;
                    }
                    catch
                    {
                    }
                }

            }
            catch (InvalidOperationException)
            {
            }

            return isServiceStopped;
        }


        /// <summary>
        /// Does something only if a process named like the service is found. It first asks the
        /// service controller to stop ORILLA_VESSEL_SERVER and waits for it. If that throws or
        /// times out, it kills the process instead. It returns true after handling the first such
        /// process, and false if none exist or every attempt fails.
        /// </summary>
        private static bool StopService()
        {
            // Stopping any service processes *
            try
            {
                var processName = "GaldaTro.Orilla.Vessel.Server.Service";
                var otherProcesses =
                    ProcessHelpers.GetProcessesByName(processName);

                foreach (var proc in otherProcesses)
                {
                    if (proc.Id == Process.GetCurrentProcess().Id) continue;

                    try
                    {
                        try
                        {
                            // Try to kill windows services properly
                            var sc = new ServiceController("ORILLA_VESSEL_SERVER");
                            // Recorded before stopping, so Main knows to restart the service
                            // afterwards.
                            _wasServiceRunning = sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.StartPending;
                            System.Console.WriteLine(@"Stopping ORILLA_VESSEL_SERVER service.");
                            sc.Stop();

                            var stopwatch = Stopwatch.StartNew();
                            // Polls every 500 ms. Once more than 20 seconds have passed (about 40
                            // polls), the timeout exception drops into the catch below and the
                            // process kill is tried.
                            while (sc.Status != ServiceControllerStatus.Stopped)
                            {
                                Thread.Sleep(500);
                                if (stopwatch.Elapsed.TotalSeconds > 20)
                                    throw new System.TimeoutException();

                                // ServiceController caches Status, so without Refresh the loop
                                // would never see Stopped.
                                sc.Refresh();
                            }
                            System.Console.WriteLine(@"Stopped the service.");
                            return true;
                        }
                        catch
                        {
                            System.Console.WriteLine(@"The service could not be stopped.");
                        }

                        // kill stray service processes
                        System.Console.WriteLine(@"Trying to stop the process (PID: {0}).", proc.Id);
                        proc.Kill();
                        System.Console.WriteLine(@"Stopped the process.");
                        return true;
                    }
                    catch
                    {
                        System.Console.WriteLine(@"The process could not be stopped.");
                    }
                }

            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Returns true as soon as the start request is accepted, without waiting for the Running
        /// state. Any exception gives false. The callers ignore the result.
        /// </summary>
        private static bool StartService()
        {
            try
            {
                var sc = new ServiceController("ORILLA_VESSEL_SERVER");
                sc.Start();
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        static void Main(string[] args)
        {
            using (var multipleEntranceMutex = new MultiEntranceMutex(Guid.Parse("ffada6e2-1977-4246-9915-1d3258af81ec")))
            {
                System.Console.WriteLine(@"==================================");
                System.Console.WriteLine(@"Vessel Server Console");
                System.Console.WriteLine(@"----------------------------------");
                System.Console.WriteLine(@"Press any key to stop it! ");
                System.Console.WriteLine(@"==================================");
                Thread.Sleep(1000);
                OrillaFileSystemHelpers.MoveDataIfNeeded(null);

                // Keeps trying while no key is pressed and the lock is not acquired within 2
                // seconds. Counting the 2-second sleep below, each failed pass takes at least 4
                // seconds.
                while (!System.Console.KeyAvailable && (!multipleEntranceMutex.Lock(TimeSpan.FromSeconds(2))))
                {
                    System.Console.WriteLine(@"An instance of Vessel Server is currently running, trying to stop it...");

                    // Thanks to short-circuiting, other console processes are killed only when no
                    // service process was stopped. The message is printed only when both attempts
                    // fail.
                    if (!StopService() && !StopOtherConsoleServer())
                    {
                        System.Console.Write(@"Could not stop other instance of Vessel Server.");
                        if (!IsUserAdministrator())
                        {
                            System.Console.WriteLine(" Try running this program with Administrator privileges.");
                        }
                        System.Console.WriteLine();
                    }
                    Thread.Sleep(2000);
                }

                // A key press while waiting means the user gave up. The key buffer is drained, a
                // previously stopped service is restarted, and the server is never started.
                if (System.Console.KeyAvailable)
                {
                    while (System.Console.KeyAvailable)
                        System.Console.ReadKey();
                    if (_wasServiceRunning)
                    {
                        System.Console.WriteLine(@"Restarting Windows service...");
                        StartService();
                    }
                    return;
                }

                try
                {
                    // Service is not currently running
                    var kernel = new ServiceKernel();
                    var orillaVesselManager = kernel.Get<VesselServerProcessManager>();
                    var serviceLogger = kernel.Get<IServiceLogger>();

                    SetThreadParameters();

                    AppDomain.CurrentDomain.UnhandledException += (sender, eventArgs) =>
                    {
                        serviceLogger.LogProgramFlowInfoMessage("An unhandled exception has occurred.");
                        serviceLogger.LogException((Exception) eventArgs.ExceptionObject, "");
                    };
                    // The callback is process-wide and accepts a server certificate only when
                    // there are no SSL policy errors.
                    System.Net.ServicePointManager.ServerCertificateValidationCallback +=
                        (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;

                    // If Startup or the wait loop throws, the error is logged and startup is
                    // retried after 1 second, until a key is pressed.
                    while (!System.Console.KeyAvailable)
                    {
                        try
                        {
                            VesselServerStatus.Instance.AddMessage(MessageLevel.Debug, "General", "Vessel Server (console) has started.", null);
                            orillaVesselManager.Startup();
                            while (true)
                            {
                                if (System.Console.KeyAvailable)
                                {
                                    // Keys other than Q are read with intercept and thrown away,
                                    // so only Q leaves the inner loop.
                                    var key = System.Console.ReadKey(true);

                                    if (key.Key == ConsoleKey.Q)
                                        break;
                                }

                                Thread.Sleep(2000);
                            }

                            break;
                        }
                        catch (Exception ex)
                        {
                            SecurityLogger.Log("Ran into an exception while starting, exception message: " + ex.Message, true);
                            Thread.Sleep(1000);
                        }
                    }

                    // Reached after Q, or after a key press ends the retry loop.
                    orillaVesselManager.Shutdown();
                    VesselServerStatus.Instance.AddMessage(MessageLevel.Debug, "General", "Vessel Server (console) has stopped.", null);
                }
                finally
                {
                    // Runs even if building the kernel or resolving services threw, so the lock is
                    // always released and the service always restarted.
                    multipleEntranceMutex.Unlock();

                    if (_wasServiceRunning)
                    {
                        System.Console.WriteLine(@"Restarting Windows service...");
                        StartService();
                    }
                }

                // Drains leftover key presses so they don't leak into the shell after exit.
                while (System.Console.KeyAvailable)
                    System.Console.ReadKey();
            }
        }

        /// <summary>
        /// Both settings are optional. When one is present, the same number is applied to worker
        /// and completion-port threads, so "50" gives SetMinThreads(50, 50). A non-numeric value
        /// throws FormatException. Minimum is set before maximum, and ThreadPool returns false
        /// without changing anything if a minimum exceeds the current maximum or a maximum falls
        /// below the current minimum. Callers never see that result.
        /// </summary>
        static void SetThreadParameters()
        {
            var minThreadsStr = System.Configuration.ConfigurationManager.AppSettings["ThreadPool.MinThreads"];
            if (minThreadsStr != null)
            {
                var minThreads = int.Parse(minThreadsStr);
                ThreadPool.SetMinThreads(minThreads, minThreads);
            }
            var maxThreadsStr = System.Configuration.ConfigurationManager.AppSettings["ThreadPool.MaxThreads"];
            if (maxThreadsStr != null)
            {
                var maxThreads = int.Parse(maxThreadsStr);
                ThreadPool.SetMaxThreads(maxThreads, maxThreads);
            }
        }
    }
}
