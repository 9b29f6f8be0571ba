/*
 * Windows service host that runs the vessel server process manager on a worker thread while
 * holding a MultiEntranceMutex keyed by a fixed GUID. OnStart moves the data folder if needed and
 * applies optional thread-pool limits, then starts PerformStartAsync. That thread takes the mutex,
 * killing any console server process after each failed attempt, calls Startup, and then waits on
 * _PadLock. OnStop clears _started and pulses _PadLock, which wakes the thread to run Shutdown,
 * stop the logger and release the mutex.
 */
namespace GaldaTro.Orilla.Vessel.Server.Service
{
    using System;
    using System.Configuration;
    using System.Diagnostics;
    using System.Net;
    using System.Net.Security;
    using System.ServiceProcess;
    using System.Threading;

    // Importing
    using AsyncSocketHandlerLib.Logging;
    using FrameworkClasses.Helpers;
    using Handlers;
    using IoC;
    using Ninject;
    using GaldaTro.Orilla.Common.Helpers;

    public partial class VesselServerService : ServiceBase
    {
        /// <summary>
        /// Serves both as the lock around the startup/shutdown cycle and as the Monitor on which
        /// the worker waits for OnStop's pulse.
        /// </summary>
        private static readonly object _PadLock = new object();

        private readonly ServiceKernel _kernel = new ServiceKernel();

        /// <summary>
        /// Cleared by OnStop; the outer loop and the lock-retry loop both stop when it is false.
        /// </summary>
        private bool _started = false;

        private Thread _t;

        public VesselServerService()
        {
            this.InitializeComponent();

            this.CanPauseAndContinue = false;
            // Replaces the designer's fixed name with the configured one so it matches what
            // SelfInstaller registered.
            this.ServiceName         = SelfInstaller.GetServiceName();
        }

        /// <summary>
        /// Kills every console server process other than this one. Returns true if at least one
        /// kill succeeded, and false if none were found or every kill failed.
        /// </summary>
        private static bool StopConsoleServer()
        {
            var retVal = false;
            try
            {
                var processes = ProcessHelpers.GetProcessesByName("GaldaTro.Orilla.Vessel.Server.Console");
                foreach (var process in processes)
                    if (process.Id != Process.GetCurrentProcess().Id)
                    {
                        try
                        {
                            process.Kill();
                            retVal = true;
                        }
                        catch
                        {
                            // Ignore
                        }
                    }
            }
            catch
            {
                // Ignore
            }

            return retVal;
        }

        protected override void OnStart(string[] args)
        {
            // A second start on the same instance is ignored.
            if (this._started)
            {
                return;
            }

            base.OnStart(args);

            // If the data move fails, the service logs the failure, stops its logger and stops
            // itself instead of starting the worker.
            if (OrillaFileSystemHelpers.MoveDataIfNeeded(this._kernel.Get<IServiceLogger>()) == false)
            {
                this._kernel.Get<IServiceLogger>().LogProgramFlowInfoMessage("Moving vessel_data to ProgramData folder failed. Please move manually.");
                this._started = false;
                EventLog.WriteEntry("Not starting. Moving vessel_data to ProgramData folder failed. Please move manually.");
                this._kernel.Get<IServiceLogger>().Stop();
                Thread.Sleep(1000);
                this.Stop();

                Thread.Sleep(1000);

                return;
            }

            this._started = true;

            this.SetThreadParameters();

            // Startup runs on its own thread so OnStart can return while the mutex wait and the
            // startup continue.
            this._t = new Thread(this.PerformStartAsync);
            this._t.Start();
        }

        private void PerformStartAsync()
        {
            var log = this._kernel.Get<IServiceLogger>();

            AppDomain.CurrentDomain.UnhandledException += (sender, eventArgs) =>
            {
                log.LogProgramFlowInfoMessage("An unhandled exception has occurred.");
                log.LogException((Exception)eventArgs.ExceptionObject);
            };

            // Accepts a server certificate only when no SSL policy errors are reported.
            ServicePointManager.ServerCertificateValidationCallback +=
                (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;

            // Any exception restarts the whole acquire-and-start cycle after a 1 s pause, for as
            // long as _started stays true.
            while (this._started)
            {
                try
                {
                    var processManager = this._kernel.Get<VesselServerProcessManager>();

                    var exclusive = false;

                    // _PadLock is held through startup, so it is only released once the worker
                    // reaches Monitor.Wait.
                    lock (_PadLock)
                    {
                        using (var mutex = new MultiEntranceMutex(Guid.Parse("ffada6e2-1977-4246-9915-1d3258af81ec")))
                        {
                            if (this._started)
                            {
                                // Retries every 2 s, killing the console instance each round,
                                // until the lock is taken or OnStop clears _started.
                                while (this._started && (exclusive = mutex.Lock(TimeSpan.FromSeconds(2))) == false)
                                {
                                    if (StopConsoleServer() == false)
                                    {
                                        log.LogProgramFlowInfoMessage("Could not get exclusive access");
                                    }
                                }

                                if (exclusive)
                                {
                                    log.LogProgramFlowInfoMessage("Exclusive access acquired");
                                }
                            }

                            // OnStop may have run during the retry loop; the mutex is released
                            // only if it was taken, then the loop exits.
                            if (this._started == false)
                            {
                                if (exclusive)
                                {
                                    log.LogProgramFlowInfoMessage("Releasing exclusive access");
                                    mutex.Unlock();
                                }

                                // If shutting down, just break out.
                                break;
                            }

                            try
                            {
                                VesselServerStatus.Instance.AddMessage(Common.MessageLevel.Information, "General", "Vessel Server (service) has started.");
                                processManager.Startup();
                            }
                            finally
                            {
                                // Wait releases _PadLock and blocks until OnStop pulses it.
                                // Because this sits in finally, a failed Startup also waits for a
                                // stop request before shutting down.
                                Monitor.Wait(_PadLock);
                                log.LogProgramFlowInfoMessage("Stopping service");

                                try
                                {
                                    processManager.Shutdown();
                                    VesselServerStatus.Instance.AddMessage(Common.MessageLevel.Information, "General", "Vessel Server (service) has stopped.");
                                    Thread.Sleep(4000);

                                    log.LogProgramFlowInfoMessage("Releasing exclusive access");
                                    log.Stop();
                                }
                                finally
                                {
                                    // The mutex is released even if Shutdown or the logger stop
                                    // throws.
                                    mutex.Unlock();
                                }
                            }
                        }
                    }
                }
                catch
                {
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Reads the optional ThreadPool.MinThreads and ThreadPool.MaxThreads settings. Each value
        /// sets both the worker and the I/O thread counts, e.g. 50 gives 50/50, and a non-numeric
        /// value makes int.Parse throw during OnStart.
        /// </summary>
        private void SetThreadParameters()
        {
            var minThreadsString = ConfigurationManager.AppSettings["ThreadPool.MinThreads"];

            if (minThreadsString != null)
            {
                var minThreads = int.Parse(minThreadsString);
                ThreadPool.SetMinThreads(minThreads, minThreads);
            }
            var maxThreadsString = ConfigurationManager.AppSettings["ThreadPool.MaxThreads"];

            if (maxThreadsString != null)
            {
                var maxThreads = int.Parse(maxThreadsString);
                ThreadPool.SetMaxThreads(maxThreads, maxThreads);
            }
        }

        protected override void OnStop()
        {
            // Cleared first so the retry loop and the outer loop in the worker both end.
            this._started = false;

            // Asks the service control manager for 15 s beyond its default before it treats the
            // stop as hung.
            this.RequestAdditionalTime(15000);

            lock (_PadLock)
            {
                Monitor.PulseAll(_PadLock);
            }

            // Taking _PadLock again blocks until the woken worker leaves its lock block, so
            // base.OnStop runs only after Shutdown, the logger stop and the mutex release.
            lock (_PadLock)
            {
                base.OnStop();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
