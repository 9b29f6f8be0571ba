/*
 * Runs one background polling task for each enabled file export of the configured tenant, and
 * restarts them all when the export settings change. Start marks the handler running and calls
 * SetupFileExportTasks. That method creates an unsignaled ManualResetEvent per export, starts a
 * task running FileExportTask.Execute with it, and stores the event keyed by the export's
 * configuration object. StopRunningFileExportTasks sets every stored event, which ends each task's
 * wait loop, and then empties the dictionary. On each configuration update, a JSON snapshot of the
 * FileExports list is compared with the last one, and a difference stops and recreates every task
 * under one shared lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AsyncSocketHandlerLib.Logging;
using FrameworkClasses.Helpers;
using Ninject;
using GaldaTro.Orilla.Common;
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    public class FileExportHandler
    {
        #region Properties

        private bool Started { get; set; }
        private IServiceLogger Logger { get; set; }
        private AutoLoadedOrillaVesselServerConfiguration Configuration { get; set; }
        /// <summary>
        /// JSON of the tenant's FileExports as last acted on, or null when there is no tenant. It
        /// is compared as text, so a change to any property of any export, including a disabled
        /// one, counts as a change.
        /// </summary>
        private string _jsonizedFileExports;

        /// <summary>
        /// Stop signals for the tasks started since the last stop, one per enabled export. Setting
        /// an event makes that task leave its loop at its next wait.
        /// </summary>
        private readonly IDictionary<OrillaVesselServerConfigurationTenantFileExport, ManualResetEvent> _fileExportWaitHandles =
            new Dictionary<OrillaVesselServerConfigurationTenantFileExport, ManualResetEvent>();

        /// <summary>
        /// Setup and stop both take this lock, so a restart driven by a configuration update cannot
        /// interleave with Stop.
        /// </summary>
        private readonly object _syncRoot = new object();

        #endregion

        #region Constructor

        [Inject]
        public FileExportHandler(AutoLoadedOrillaVesselServerConfiguration configuration, IServiceLogger logger)
        {
            Configuration = configuration;
            Logger = logger;

            // Taken at construction. While the handler is stopped, updates return early and this
            // value stays unchanged, so the first update after Start is compared against it.
            _jsonizedFileExports = GetJsonizedFileExports();

            Configuration.OnUpdated += TenantsConfigurationOnOnUpdated;
        }

        private string GetJsonizedFileExports()
        {
            if (Configuration.Tenant == null)
                return null;

            return SerializationHelpers.ToJson(Configuration.Tenant.FileExports);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Calls to this method, and the evaluation of their arguments, are removed unless DEBUG is
        /// defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void DebugLog(string format, params object[] args)
        {
            Log(format, args);
        }

        private void Log(string format, params object[] args)
        {
            var line = string.Format(format, args);
            Logger.LogThreadInfoMessage(string.Format("FileExportHandler | {0}", line));
        }

        private void TenantsConfigurationOnOnUpdated(object sender, System.EventArgs eventArgs)
        {
            // Updates that arrive before Start or after Stop must not spawn tasks.
            if (!Started)
                return;

            var jsonizedFileExports = GetJsonizedFileExports();

            // Plain string comparison: an unchanged list serializes to the same text and causes no
            // restart.
            if (jsonizedFileExports != _jsonizedFileExports)
            {
                const string message =  "The file export settings of the tenants configuration have changed. The file export tasks will be recreated.";
                
                Log(message);
                VesselServerStatus.Instance.AddMessage(MessageLevel.Information, "FileExport", message, null);
                
                // Old tasks are signaled and forgotten before new ones start. A signaled task that
                // is in the middle of an export pass finishes that pass while its replacement
                // begins.
                StopRunningFileExportTasks();
                SetupFileExportTasks();

                // Refreshed only after recreation, so the next update is compared against the
                // settings now running.
                _jsonizedFileExports = jsonizedFileExports;
            }
        }

        #endregion

        #region Public Methods

        public void Start()
        {
            if (Started)
                return;

            Log("Starting FileExportHandler...");

            Started = true;

            SetupFileExportTasks();

            Log("Started FileExportHandler.");
        }

        public void Stop()
        {
            if (!Started)
                return;

            Log("Stopping FileExportHandler...");

            // Cleared before signaling, so a configuration update arriving from now on returns
            // early instead of recreating tasks.
            Started = false;

            StopRunningFileExportTasks();

            Log("Stopped FileExportHandler.");
        }

        private void SetupFileExportTasks()
        {
            lock (_syncRoot)
            {
                Log("Setting up file export tasks.");

                var tenant = Configuration.Tenant;

                if (tenant != null)
                {
                    // A disabled tenant starts no tasks, which leaves the dictionary empty.
                    if (!tenant.Enabled)
                        Log("Skipping file exports of disabled tenant {0}.", tenant.TenantUid);
                    else
                    {
                        Log("Setting up file export tasks for tenant {0}.", tenant.TenantUid);

                        foreach (var fileExport in tenant.FileExports)
                        {
                            if (!fileExport.Enabled)
                            {
                                Log("Skipping disabled file export {0} ('{1}')", fileExport.Id, fileExport.Name);
                                continue;
                            }
                            
                            Log("Setting up task for file export {0} ('{1}').", fileExport.Id, fileExport.Name);

                            // Starts unsignaled. FileExportTask treats a timeout of its wait as a
                            // cue to run again and a set event as a cue to stop.
                            var fileExportWaitHandle = new ManualResetEvent(false);
                            
                            var factory = new TaskFactory();

                            var tnt = tenant;
                            var feport = fileExport;

                            // The task itself is neither awaited nor stored. Only its event is
                            // kept, so the handler can signal the task but never waits for it to
                            // end.
                            factory.StartNew(() =>
                            {
                                new FileExportTask(Logger, tnt, feport,
                                    fileExportWaitHandle).Execute();
                            });

                            // Indexer assignment replaces any event already stored under an equal
                            // key without setting the old one.
                            _fileExportWaitHandles[fileExport] = fileExportWaitHandle;

                            Log("Set up file export completed.");
                        }
                    }
                }

                Log("Finished setting up file export tasks.");
            }
        }

        private void StopRunningFileExportTasks()
        {
            lock (_syncRoot)
            {
                Log("Signaling running file export tasks to stop.");

                // Set does not wait for anything. An idle task exits at once, and a busy task
                // exits after its current pass.
                foreach (var fileExportWaitHandle in _fileExportWaitHandles.Values)
                {
                    fileExportWaitHandle.Set();
                }

                _fileExportWaitHandles.Clear();
            }
        }

        #endregion
    }
}
