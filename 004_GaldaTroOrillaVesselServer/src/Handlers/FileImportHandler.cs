/*
 * Starts one background task per enabled file import of the configured tenant, each running
 * FileImportTask.Execute with its own ManualResetEvent. It tears all of them down and rebuilds
 * them when the import settings change. Start sets the running flag and then builds the tasks;
 * Stop clears the flag, sets every stored event and empties the dictionary. A JSON snapshot of the
 * FileImports list is compared with a fresh one on each configuration update. The snapshot is
 * taken at construction and refreshed after each rebuild, and setup and teardown share one lock.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AsyncSocketHandlerLib.Logging;
using FrameworkClasses.Helpers;
using Ninject;
using GaldaTro.Orilla.Common;
using GaldaTro.Orilla.Common.Models.Configuration;
using System;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    public class FileImportHandler
    {
        #region Properties

        private bool Started { get; set; }
        private IServiceLogger Logger { get; set; }
        private AutoLoadedOrillaVesselServerConfiguration Configuration { get; set; }
        /// <summary>
        /// Last JSON of the tenant's FileImports acted on, or null without a tenant. A text
        /// difference of any kind, even in a disabled import, triggers a rebuild.
        /// </summary>
        private string _jsonizedFileImports;

        /// <summary>
        /// Holds one event per import task started since the last teardown. Setting an event is the
        /// only way the handler signals its task.
        /// </summary>
        private readonly IDictionary<OrillaVesselServerConfigurationTenantFileImport, ManualResetEvent> _fileImportWaitHandles =
            new Dictionary<OrillaVesselServerConfigurationTenantFileImport, ManualResetEvent>();

        /// <summary>
        /// Serializes building and teardown, so a rebuild from an update cannot overlap Stop.
        /// </summary>
        private readonly object _syncRoot = new object();

        #endregion

        #region Constructor

        [Inject]
        public FileImportHandler(AutoLoadedOrillaVesselServerConfiguration configuration, IServiceLogger logger)
        {
            Configuration = configuration;
            Logger = logger;

            // Stays unchanged while stopped, because updates return early then.
            _jsonizedFileImports = GetJsonizedFileImports();

            Configuration.OnUpdated += TenantsConfigurationOnOnUpdated;
        }

        private string GetJsonizedFileImports()
        {
            if (Configuration.Tenant == null)
                return null;

            return SerializationHelpers.ToJson(Configuration.Tenant.FileImports);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Removed, together with its argument evaluation, when DEBUG is not defined.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void DebugLog(string format, params object[] args)
        {
            Log(format, args);
        }

        private void Log(string format, params object[] args)
        {
            var line = string.Format(format, args);
            Logger.LogThreadInfoMessage(string.Format("FileImportHandler | {0}", line));
        }

        private void TenantsConfigurationOnOnUpdated(object sender, System.EventArgs eventArgs)
        {
            // No tasks may be created while the handler is not running.
            if (!Started)
                return;

            var jsonizedFileImports = GetJsonizedFileImports();

            // Equal text means the import list did not change, so the running tasks are kept.
            if (jsonizedFileImports != _jsonizedFileImports)
            {
                const string message = "The file import settings of the tenants configuration have changed. The file import tasks will be recreated.";
                
                Log(message);
                VesselServerStatus.Instance.AddMessage(MessageLevel.Information, "FileImport", message, null);

                // Signals and forgets the old tasks before new ones start. An old task that is
                // already busy is not interrupted by this.
                StopRunningFileImportTasks();

                SetupFileImportTasks();

                // Recorded only after the rebuild, so later updates are compared with what is
                // running now.
                _jsonizedFileImports = jsonizedFileImports;
            }
        }

        #endregion

        #region Public Methods

        public void Start()
        {
            if (Started)
                return;

            Log("Starting FileImportHandler...");

            Started = true;

            SetupFileImportTasks();

            Log("Started FileImportHandler.");
        }

        public void Stop()
        {
            if (!Started)
                return;

            Log("Stopping FileImportHandler...");

            // Cleared first, so an update arriving during teardown returns early instead of
            // starting new tasks.
            Started = false;

            StopRunningFileImportTasks();

            Log("Stopped FileImportHandler.");
        }

        private void SetupFileImportTasks()
        {
            lock (_syncRoot)
            {
                Log("Setting up file import tasks.");

                var tenant = Configuration.Tenant;

                if (tenant != null)
                {
                    // A disabled tenant gets no tasks at all.
                    if (!tenant.Enabled)
                        Log("Skipping file imports of disabled tenant {0}.", tenant.TenantUid);
                    else
                    {
                        Log("Setting up file import task for tenant {0}.", tenant.TenantUid);

                        foreach (var fileImport in tenant.FileImports)
                        {
                            if (!fileImport.Enabled)
                            {
                                Log("Skipping disabled file import {0} ('{1}')", fileImport.Id, fileImport.Name);
                                continue;
                            }

                            Log("Setting up task for file import {0} ('{1}').", fileImport.Id, fileImport.Name);

                            // Starts unsignaled. The task is told to stop only by Set in
                            // StopRunningFileImportTasks.
                            var fileImportWaitHandle = new ManualResetEvent(false);

                            var factory = new TaskFactory();

                            var tnt = tenant;
                            var ftport = fileImport;
                            
                            // Fire-and-forget: the Task object is dropped and only its event is
                            // kept.
                            factory.StartNew(() =>
                            {
                                new FileImportTask(Logger, tnt, ftport,
                                    fileImportWaitHandle).Execute();
                            });

                            // An equal key already present is overwritten without its old event
                            // being set.
                            _fileImportWaitHandles[fileImport] = fileImportWaitHandle;

                            Log("Set up file import task completed.");
                        }
                    }
                }

                Log("Finished setting up file import tasks.");
            }
        }

        private void StopRunningFileImportTasks()
        {
            lock (_syncRoot)
            {
                Log("Signaling running file import tasks to stop.");

                // Signals without waiting; the tasks end on their own schedule.
                foreach (var fileImportWaitHandle in _fileImportWaitHandles.Values)
                {
                    fileImportWaitHandle.Set();
                }

                _fileImportWaitHandles.Clear();
            }
        }

        #endregion
    }
}
