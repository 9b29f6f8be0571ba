/*
 * Runs the vessel side of mail processing. A shared file system watcher routes files arriving in
 * tenant queue folders, a foreground worker loop downloads tenant configuration and opens shore
 * connections on a schedule, and a background thread delivers in-queue manifests one at a time.
 * Start must run once to create the delivery queue and start both threads, the watcher and the
 * client socket pool; Stop clears Started, which the loops and CheckServiceState check, and
 * completes the queue. Incoming manifests are moved into mailbox inboxes or bounced; outgoing ones
 * are delivered locally, bounced, or moved into an out queue that may trigger a shore connection.
 * Named locks from TaskHelpers, keyed by task and path, keep the watcher, the delivery thread and
 * the periodic sweeps off the same file or task at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using AsyncSocketHandlerLib.Containers;
using AsyncSocketHandlerLib.Handlers;
using AsyncSocketHandlerLib.Logging;
using FrameworkClasses.Containers;
using FrameworkClasses.Events;
using FrameworkClasses.Helpers;
using MimeKit;
using Ninject;
using GaldaTro.Orilla.Common;
using GaldaTro.Orilla.Common.Events;
using GaldaTro.Orilla.Common.Handlers;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.EventArgs;
using GaldaTro.Orilla.Common.Models.FileManifests;
using GaldaTro.Orilla.Common.Models.Messages;
using GaldaTro.Orilla.Common.Models.Statistics;
using GaldaTro.Orilla.Vessel.Server.Imap;
using InternetAddress = MimeKit.InternetAddress;
using Message = GaldaTro.Orilla.Common.Handlers.Message;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
	/// <summary>
	/// Owns the single delivery queue and the Started flag shared by both worker threads. The
	/// watcher handlers are instance methods subscribed in the constructor, while the watcher
	/// itself is the static FileSystem created by the static constructor.
	/// </summary>
	public class MailProcessingHandler : OrillaEventHubBase
	{
		private readonly IServiceLogger _applicationLogger;
		private readonly AutoLoadedOrillaVesselServerConfiguration _configuration;
		private readonly IAsyncSocketHandlerPool _orillaClientPool;
		private long? _lastTenantUid;
        /// <summary>
        /// Notified with the path of a manifest placed in an inbox; every call goes through the
        /// null-conditional operator, so a null hub is skipped.
        /// </summary>
        private ImapEventHub _imapEventHub = null;
		/// <summary>
		/// Subfolder of a tenant directory that receives old files from inbox_# folders that no
		/// configured mailbox maps to; see CheckForMaintenanceTasks.
		/// </summary>
		private const string OrphanedInboxesFolderName = @"orphaned_inboxes";

        /// <summary>
        /// Work item handed from the watcher thread to InQueueDeliveryProcedure: the tenant
        /// resolved from the file path plus the manifest path, never the content path.
        /// </summary>
        private sealed class InQueueDelivery
		{
			public InQueueDelivery(
                OrillaVesselServerConfigurationTenant tenant,
				string manifestFilePath)
			{
				Tenant = tenant;
				ManifestFilePath = manifestFilePath;
			}

			public OrillaVesselServerConfigurationTenant Tenant { get; }
			public string ManifestFilePath { get; }
		}

		/// <summary>
		/// Wires all event sources before Start runs. Configuration changes trigger a shore
		/// connection check, the shared watcher feeds file events, and the certificate download
		/// handler is attached only when a tenant exists and is enabled at construction time, so a
		/// tenant enabled later is not subscribed here.
		/// </summary>
		[Inject]
		public MailProcessingHandler(
			IServiceLogger logger,
			AutoLoadedOrillaVesselServerConfiguration configuration,
			[Named(@"OrillaClient")] IAsyncSocketHandlerPool orillaClientPool,
            ImapEventHub imapEventHub)
		{
			_applicationLogger = logger;

            _configuration = configuration;
            _configuration.OnPropertyChanged += Configuration_OnPropertyChanged;
            
            _orillaClientPool = orillaClientPool;
            _imapEventHub = imapEventHub;

            // FileSystem is static, so these subscriptions live as long as the watcher; each
            // additional handler instance adds another pair of handlers to it.
            OrillaEventHubBase.FileSystem.OnFileAvailableAfterChange += _FileSystem_OnFileAvailableAfterChange;
			OrillaEventHubBase.FileSystem.OnDirectoryAvailableAfterChange += _FileSystem_OnDirectoryAvailableAfterChange;

            if (_configuration.Tenant != null && _configuration.Tenant.Enabled)
            {
                _configuration.Tenant.OnDownloadCertificateAuthorityCertificate += tenant_OnDownloadCertificateAuthorityCertificate;
            }
        }


        /// <summary>
        /// Downloads the tenant's certificate authority certificate as PKCS#12 bytes, requires
        /// status 200 and the exact media type, parses it into e.Result, replaces the .pfx files in
        /// the tenant root with it and records the hash as loaded. Each failure is written to the
        /// security log and returns early.
        /// </summary>
        private void tenant_OnDownloadCertificateAuthorityCertificate(object sender, DownloadCertificateAuthorityCertificateEventArgs e)
        {
            // A blank URL, including one built from a base URL missing anywhere in the
            // null-conditional chain, ends the handler before any lock is taken.
            string url = OrillaConfigurationUrlHelper.GetEndPointUrl("certificate", e?.Tenant?.ServerSettings?.Settings?.BaseUrl);
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            TaskInfo taskInfo;
            // Only one download per tenant runs at a time; a call while the lock is held returns
            // at once. The finally block passes a one-minute span to UnLock, the same pattern the
            // other tasks here use to delay the next run.
            if (!TaskHelpers.TryLockIfExpired("tenant_OnDownloadCertificateAuthorityCertificate", e.Tenant.TenantUid.ToString(), out taskInfo))
            {
                return;
            }

            try
            {
                string responseMediaType;
                int statusCode;
                // POST with the tenant's user name and password; the two spans of ten and twenty
                // minutes are the timeouts handed to the helper.
                byte[] responseBytes = HttpFetchHelper.PostContentBinary(
                    url, 
                    true, 
                    out responseMediaType, 
                    out statusCode, 
                    TimeSpan.FromMinutes(10), 
                    TimeSpan.FromMinutes(20), 
                    e.Tenant.ServerSettings.Settings.Username, 
                    e.Tenant.ServerSettings.Settings.Password);

                if (statusCode != 200)
                {
                    SecurityLogger.Log($"Error occurred while downloading certificate authority certificate for\r\ntenant #{e.Tenant.TenantUid}\r\nurl : {url}\r\nerror : Webserver did not return status code 200, but {statusCode} instead.\r\n");
                    return;
                }

                // Exact string comparison, so a media type carrying parameters such as a charset
                // is rejected as well.
                if (responseMediaType != @"application/x-pkcs12")
                {
                    SecurityLogger.Log($"Error occurred while downloading certificate authority certificate for\r\ntenant #{e.Tenant.TenantUid}\r\nurl : {url}\r\nerror : Webserver did not return content-type 'application/x-pkcs12', but '{responseMediaType}' instead.\r\n");
                    return;
                }

                try
                {
                    // Parsing happens before any file is touched, so bytes that are not a
                    // certificate leave the existing .pfx files in place. e.Result is assigned
                    // first, so a later file error leaves it set while skipping the hash update
                    // below.
                    e.Result = new X509Certificate2(responseBytes);

                    string tenantRootFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantRootFolder(e.Tenant.TenantUid);
                    string path = CertificateHelper.VesselServerCertificateAuthorityCertificatePath;
                    FileSystemHelpers.ForciblyPrepareTargetFilePath(path);
                    // Every .pfx directly in the tenant root folder is deleted, subdirectories
                    // untouched, before the new bytes are written to the path from
                    // CertificateHelper.
                    foreach (string file in Directory.GetFiles(tenantRootFolder, @"*.pfx", SearchOption.TopDirectoryOnly))
                    {
                        FileSystemHelpers.ForciblyDeleteFile(file, false);
                    }
                    File.WriteAllBytes(path, responseBytes);

                    // Drops any cached certificate for this path after the write, so the socket
                    // layer does not keep using the previous file's contents.
                    SocketHandlerBase.RemoveCertificateFromCache(path);
                }
                catch (Exception ex)
                {
                    SecurityLogger.Log($"Error occurred while downloading certificate authority certificate for\r\ntenant #{e.Tenant.TenantUid}\r\nurl : {url}\r\nerror : Could not parse the {responseBytes.Length.ToString()} bytes returned by server as a valid certificate, \r\nthe error message was: {ex.Message}\r\n");

                    return;
                }

                // Copies the expected hash into the loaded hash and persists the configuration;
                // this runs only after both the parse and the file write succeeded.
                e.Tenant.ServerSettings.Settings.LoadedCertAuthorityPkfHash = e.Tenant.ServerSettings.Settings.CertAuthorityPkfHash;
                _configuration.Save();

                SecurityLogger.Log($"Successfully downloaded certificate authority certificate for\r\ntenant #{e.Tenant.TenantUid}\r\nurl : {url}\r\n");
            }
            finally
            {
                taskInfo.UnLock(TimeSpan.FromMinutes(1));
            }
        }

        /// <summary>
        /// Any configuration property change runs a non-forced shore connection check, which still
        /// respects the interval lock in ConnectToShoreIfNeeded.
        /// </summary>
        private void Configuration_OnPropertyChanged(object sender, Common.Models.EventArgs.OnEntityPropertyChangedEventArgs e)
        {
            CheckTenantShoreConnections();
        }


        /// <summary>
        /// Entry point used by the worker loop each pass; force bypasses the interval check. With
        /// no tenant configured it does nothing.
        /// </summary>
        public void FetchConfigIfNeeded(bool force = false)
		{
			if (_configuration.Tenant != null)
			{
				FetchTenantConfigIfNeeded(_configuration.Tenant, force);
			}
		}


		/// <summary>
		/// Makes sure tenant_OnUpdateConfiguration is attached, then downloads settings when forced
		/// or when a positive IntervalSeconds has expired. An IntervalSeconds of 0 disables
		/// scheduled downloads and leaves only forced ones. Download exceptions are logged, not
		/// thrown, so the worker loop keeps running.
		/// </summary>
		private void FetchTenantConfigIfNeeded(OrillaVesselServerConfigurationTenant tenant, bool force)
		{
			if (!tenant.OnUpdateConfigurationAssigned())
			{
				// Removing before adding leaves exactly one subscription even if the handler was
				// already attached when OnUpdateConfigurationAssigned reported false.
				tenant.OnUpdateConfiguration -= tenant_OnUpdateConfiguration;
				tenant.OnUpdateConfiguration += tenant_OnUpdateConfiguration;
			}

			if (force || (tenant.ServerSettings.Settings.IntervalSeconds > 0 && tenant.ServerSettings.Settings.IntervalExpired))
			{
				try
				{
					ReloadTenantConfiguration(tenant);
				}
				catch (Exception e)
				{
					_applicationLogger.LogException(e, "Exception occurred during downloading of settings file");
				}
			}
		}


		/// <summary>
		/// Lets the tenant request a download itself; the event's Force flag is passed through
		/// unchanged.
		/// </summary>
		private void tenant_OnUpdateConfiguration(object sender, Common.Models.EventArgs.OnUpdateVesselTenantConfigurationEventArgs e)
		{
			FetchTenantConfigIfNeeded(e.Tenant, e.Force);
		}


		/// <summary>
		/// Requires both the user name and the encrypted password; the requests themselves send the
		/// Password property.
		/// </summary>
		private bool HaveAllSettingsFetchConfiguration(OrillaVesselServerConfigurationTenant tenant)
		{
			return !string.IsNullOrWhiteSpace(tenant.ServerSettings.Settings.Username)
					&& !string.IsNullOrWhiteSpace(tenant.ServerSettings.Settings.EncryptedPassword);
		}


		/// <summary>
		/// Set by Start and cleared by Stop; the worker loop, the delivery thread,
		/// CheckServiceState and QueueInQueueDelivery all read it to decide whether to keep
		/// working.
		/// </summary>
		public bool Started { get; private set; }


		/// <summary>
		/// Runs only while not started. Order matters: Started is set before the threads start, or
		/// their loops would exit at once; the root folder exists before the watcher starts; the
		/// delivery queue exists before the watcher and pool produce events that feed it. Empty
		/// subfolders under the root are removed last.
		/// </summary>
		public void Start()
		{
			if (!Started)
			{
				Started = true;

				LogVersion();

				string path = OrillaFileSystemHelpers.GetOrillaVesselRootFolder();
				FileSystemHelpers.ForciblyPrepareTargetDirectory(path);

				// Foreground thread, so it keeps the process alive until Stop clears Started; the
				// delivery thread below is a background thread and does not.
				Thread thread = new Thread(ThreadProcedure)
				{
					Name = typeof(MailProcessingHandler).FullName
				};

				thread.Start();

				// A fresh collection on each Start, because one completed by an earlier Stop
				// rejects further Add calls.
				_inQueueDeliveries = new BlockingCollection<InQueueDelivery>();
				Thread thread2 = new Thread(InQueueDeliveryProcedure)
				{
					Name = typeof(MailProcessingHandler).FullName + ".InQueueDelivery",
					IsBackground = true
				};

				thread2.Start(_inQueueDeliveries);

				OrillaEventHubBase.FileSystem.Start();
				_orillaClientPool.Start();

				CheckTenantShoreConnections();

				FileSystemHelpers.ForciblyDeleteAllEmptySubDirectories(path);
			}
		}


		private void LogVersion()
		{
			_applicationLogger.LogThreadInfoMessage($@"Vessel Server version {SystemInfo.GetVesselServerVersion()}");
		}


		/// <summary>
		/// Clearing Started ends both loops at their next check. CompleteAdding makes later Add
		/// calls throw, which QueueInQueueDelivery catches, and lets the consuming enumeration
		/// finish.
		/// </summary>
		public void Stop()
		{
			Started = false;

			_inQueueDeliveries?.CompleteAdding();

			OrillaEventHubBase.FileSystem.Stop();
			_orillaClientPool.Stop();
		}


		/// <summary>
		/// Consumes deliveries in order on a single thread, so queued manifests are processed one
		/// at a time. Once Started is false the thread returns at the next item even if items
		/// remain; each item's exception is logged so one bad manifest does not stop the queue.
		/// </summary>
		private void InQueueDeliveryProcedure(object state)
		{
			BlockingCollection<InQueueDelivery> collection = (BlockingCollection<InQueueDelivery>)state;
			foreach (InQueueDelivery inQueueDelivery in collection.GetConsumingEnumerable())
			{
				if (!Started)
				{
					return;
				}

				try
				{
					ProcessTenantInQueueMessageManifest(
						inQueueDelivery.Tenant, 
						inQueueDelivery.ManifestFilePath);
				}
				catch (Exception e)
				{
					_applicationLogger.LogException(
						e, 
						$@"An error occurred while delivering in queue message '{inQueueDelivery.ManifestFilePath}'.");
				}
			}
		}


		/// <summary>
		/// Set in Start and read without a lock by QueueInQueueDelivery, which copies it to a local
		/// first.
		/// </summary>
		private BlockingCollection<InQueueDelivery> _inQueueDeliveries;


		/// <summary>
		/// Main worker loop. Each pass reads and clears the connection request flag and uses it to
		/// force both the configuration download and the shore connection. While a request is
		/// pending, in-queue work and the sweeps are skipped so the next pass serves it first. Any
		/// exception from a pass waits 5 seconds before the loop continues.
		/// </summary>
		public void ThreadProcedure()
		{
			// Missing credentials only produce a log entry and a status warning here; the loop
			// still runs, and later passes use the credentials once the configuration holds them.
			if (_configuration.Tenant != null && !string.IsNullOrWhiteSpace(_configuration.Tenant.ServerSettings.Settings.Username) && !string.IsNullOrWhiteSpace(_configuration.Tenant.ServerSettings.Settings.EncryptedPassword))
			{
				// All good
			}
			else
			{
				_applicationLogger.LogProgramFlowInfoMessage(@"No tenant configuration was found. Please provide the credentials using the Tray App.");
				VesselServerStatus.Instance.AddMessage(MessageLevel.Warning, @"Configuration", @"No tenant configuration was found. Please open the Settings to enter user name and password.");
			}

			while (Started)
			{
				try
				{
					// The flag is consumed here; a request set later during this pass is still
					// seen by the checks below and by the sleep loop.
					bool connectRequested = ConnectionRequests.ConnectRequested;
					ConnectionRequests.ConnectRequested = false;

					FetchConfigIfNeeded(connectRequested);

					// SendSystemInformation is a one-shot flag: the message is queued and the flag
					// reset in the same pass.
					if (_configuration != null && _configuration.Tenant != null && _configuration.Tenant.SendSystemInformation)
					{
						QueueSystemInfoMessage();

						_configuration.Tenant.SendSystemInformation = false;
					}

					// In-queue handling is skipped when a connection was requested at the start of
					// the pass or since, so message work does not delay the connection.
					if (!connectRequested && !ConnectionRequests.ConnectRequested)
					{
						CheckForInQueueMessages();
						CheckForExpiredInQueueTasks();
					}

					if (!ConnectionRequests.ConnectRequested)
					{
						CheckTenantShoreConnections(connectRequested);
						CheckForExpiredHoldQueueTasks();
						CheckForMaintenanceTasks();
                    }

					if (Started)
					{
						// At most 50 × 25 ms = 1.25 s between passes; a new connection request
						// breaks out early so the next pass forces it.
						for (int i = 0; i < 50; i++)
						{
							if (ConnectionRequests.ConnectRequested)
							{
								break;
							}
							Thread.Sleep(25);
						}
					}
				}
				catch
				{ 
					if (Started)
					{
						Thread.Sleep(5000);
					}
				}
			}
		}

		/// <summary>
		/// Queues the two settings JSON files from the vessel root as separate Backup messages; a
		/// file that cannot be packaged is logged and skipped by QueueBackup.
		/// </summary>
		private void QueueSettingsBackupMessage()
		{
			string settingsPath = Path.Combine(
				OrillaFileSystemHelpers.GetOrillaVesselRootFolder(),
				@"GaldaTro.Orilla.Vessel.Server.Settings.json");

			QueueBackup(settingsPath);

			settingsPath = Path.Combine(
				OrillaFileSystemHelpers.GetOrillaVesselRootFolder(),
				@"GaldaTro.Orilla.Vessel.Server.Configuration.json");

			QueueBackup(settingsPath);
		}

		/// <summary>
		/// Copies the MailInfo database from the vessel root into the tenant's temporary folder,
		/// queues the copy as a Backup message, then deletes the copy. The payload is built from
		/// the copy, not from the file in the root folder.
		/// </summary>
		private void QueueMailInfoDataBaseBackupMessage()
		{
			string MailInfoPath = Path.Combine(
				OrillaFileSystemHelpers.GetOrillaVesselRootFolder(),
				"MailInfo.sqlite");

			string TenantMailInfoPath = Path.Combine(
				OrillaFileSystemHelpers.GetOrillaVesselTenantTemporaryFolder(_configuration.Tenant.TenantUid),
				"MailInfo.sqlite");

			FileSystemHelpers.CopyFile(ref MailInfoPath, TenantMailInfoPath);

			QueueBackup(TenantMailInfoPath);

			FileSystemHelpers.ForciblyDeleteFile(TenantMailInfoPath);

		}

		/// <summary>
		/// Builds a Backup payload from the file and enqueues it for the configured tenant. A
		/// failure to build the payload is logged and nothing is enqueued; an error from the
		/// enqueue itself propagates to the caller.
		/// </summary>
		private void QueueBackup(string FullFilePath)
		{
			BackupMessagePayload backupPayload;

			try
			{
				backupPayload = OrillaBackupHelper.CreateBackupMessageFromFile(FullFilePath);
			}
			catch (Exception e)
			{
				_applicationLogger.LogException(e, @"Unable to create backup message for " + FullFilePath);
				return;
			}

			Common.Handlers.Message message = new Common.Handlers.Message
			{
				Name = @"Backup",
				Payload = backupPayload
			};

			VesselServerMessageOutQueue.Instance.EnqueueMessage(_configuration.Tenant, message);
		}

		/// <summary>
		/// Collects the system information and queues it as a SystemInformation message for the
		/// configured tenant; the worker loop resets the one-shot flag afterwards.
		/// </summary>
		private void QueueSystemInfoMessage()
		{
			SystemInformation systemInformation = SystemInfo.GetSystemInformation();

			Common.Handlers.Message message = new Common.Handlers.Message
			{
				Name = @"SystemInformation",
				Payload = systemInformation
			};

			VesselServerMessageOutQueue.Instance.EnqueueMessage(_configuration.Tenant, message);
		}

        /// <summary>
        /// Raised from the watcher handler for each recognised file in the normal or priority out
        /// queue, after the connection check; subscribers get the path, folder type, file type and
        /// tenant.
        /// </summary>
        public static event EventHandler<Vessel.Server.EventArgs.OrillaVesselFileAvailableEventArgs> OnTenantNormalOutQueueFileAvailable;
		public static event EventHandler<Vessel.Server.EventArgs.OrillaVesselFileAvailableEventArgs> OnTenantPriorityOutQueueFileAvailable;


		/// <summary>
		/// Creates the shared watcher once per process over the whole vessel root with the pattern
		/// "*"; the constructor subscribes the instance handlers and Start starts it.
		/// </summary>
		static MailProcessingHandler()
		{
			FileSystem = new WatchedFileUpdateEventHandlerProperty(
				OrillaFileSystemHelpers.GetOrillaVesselRootFolder(),
				@"*", 
				true, 
				false);
		}

        private void _FileSystem_OnDirectoryAvailableAfterChange(object sender, DirectoryUpdateEventHandlerEventArgs e)
		{
		}


		/// <summary>
		/// Hands a manifest to the delivery thread. The field is copied to a local so the null
		/// check and Add use the same collection. Calls before Start or after Stop are dropped;
		/// CheckForExpiredInQueueTasks later finds manifests still lying in the in queue.
		/// </summary>
		private void QueueInQueueDelivery(OrillaVesselServerConfigurationTenant tenant, string manifestFilePath)
		{
			BlockingCollection<InQueueDelivery> inQueueDeliveries = _inQueueDeliveries;

			// ReSharper disable once PossibleNullReferenceException
			if (inQueueDeliveries == null || !Started)
			{
				return;
			}

			try
			{
				inQueueDeliveries.Add(new InQueueDelivery(tenant, manifestFilePath));
			}
			catch (InvalidOperationException)
			{
				// Application is shutting down.
			}
		}

		/// <summary>
		/// Routes each watcher file event by the folder and file type derived from its path. Out
		/// queue files may open a shore connection and are announced through the static events;
		/// hold queue files only touch their hold entry; in-queue content or manifest files are
		/// queued for delivery by their manifest path; every other folder type and every unknown
		/// file type is ignored.
		/// </summary>
		private void _FileSystem_OnFileAvailableAfterChange(object sender, FileUpdateEventHandlerEventArgs e)
		{
			VesselFolderType vesselFolderType;
			OrillaFileType orillaFileType;
			OrillaVesselServerConfigurationTenant tenant;
			OrillaFileSystemHelpers.GetOrillaVesselFileAndFolderTypeByFilePath(e.FileInfo.FullName, _configuration, out vesselFolderType, out orillaFileType, out tenant);
			if (orillaFileType == OrillaFileType.Unknown)
			{
				return;
			}
			switch (vesselFolderType)
			{
				// ShouldForceConnection runs with logging off here, while
				// ProcessTenantInQueueOutboundMessageManifest calls it with logging on; for
				// manifest files forceConnection is false, so only the interval schedule can
				// connect.
				case VesselFolderType.EnabledTenantNormalOutQueue:
				{
					// In both out queues the content file decides whether to force a connection.
					bool forceConnection = orillaFileType == OrillaFileType.MessageFile && ShouldForceConnection(
						tenant.ServerSettings.ShoreServer,
						OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueFolder(tenant.TenantUid),
						e.FileInfo.FullName,
						false);
                        
	
                    ConnectToShoreIfNeeded(tenant, forceConnection);
					Vessel.Server.EventArgs.OrillaVesselFileAvailableEventArgs eventArgs = new Vessel.Server.EventArgs.OrillaVesselFileAvailableEventArgs(e.FileInfo.FullName, vesselFolderType, orillaFileType, tenant);
					MailProcessingHandler.OnTenantNormalOutQueueFileAvailable?.Invoke(sender, eventArgs);
					return;
				}
				case VesselFolderType.EnabledTenantPriorityOutQueue:
				{
					bool forceConnection = orillaFileType == OrillaFileType.MessageFile && ShouldForceConnection(
						tenant.ServerSettings.ShoreServer,
						OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueFolder(tenant.TenantUid),
						e.FileInfo.FullName,
						false);

					ConnectToShoreIfNeeded(tenant, forceConnection);
					Vessel.Server.EventArgs.OrillaVesselFileAvailableEventArgs eventArgs = new Vessel.Server.EventArgs.OrillaVesselFileAvailableEventArgs(e.FileInfo.FullName, vesselFolderType, orillaFileType, tenant);
					MailProcessingHandler.OnTenantPriorityOutQueueFileAvailable?.Invoke(sender, eventArgs);
					return;
				}
				// The hold entry is touched with the same "holdqueue" key and two-minute span that
				// CheckForExpiredHoldQueueTasks uses; the result is not used and the file stays in
				// the hold folder.
				case VesselFolderType.EnabledTenantOutQueueHold:
					TaskHelpers.NotLockedOrExpired("holdqueue", e.FileInfo.FullName, TimeSpan.FromMinutes(2.0), false);
					return;
				// In-queue files fall through to the second switch; every other folder type has
				// already returned.
				case VesselFolderType.EnabledTenantInQueue:
					break;
				default:
					return;
			}
			switch (orillaFileType)
			{
				case OrillaFileType.MessageFile:
					// A content file maps to its manifest by appending ".manifest.json", e.g.
					// "a.content.msg" becomes "a.content.msg.manifest.json". If that manifest is
					// not yet complete, ProcessTenantInQueueMessageManifest unlocks without
					// delivering and a later event or sweep retries it.
					QueueInQueueDelivery(tenant, string.Format("{0}.manifest.json", e.FileInfo.FullName));
					break;
				case OrillaFileType.MessageFileManifestThatHasMsg:
					QueueInQueueDelivery(tenant, e.FileInfo.FullName);
					break;
			}
		}


		/// <summary>
		/// Throws once Stop has cleared Started, aborting long operations; the callers' catch
		/// blocks log it and release their locks.
		/// </summary>
		private void CheckServiceState()
		{
			if (!Started)
			{
				throw new Exception(@"Application shutdown, aborting...");
			}
		}


		/// <summary>
		/// Tries the tenant's base URL first, then each backup URL in order while the last attempt
		/// allows a backup, stopping on success or on a result that rules out retrying (401, 403, a
		/// wrong settings type). The data connection is released in finally. Example: two 500
		/// replies end with success false and tryNextBackup true, so the error status is added; a
		/// 403 shows only its own message.
		/// </summary>
		private void ReloadTenantConfiguration(OrillaVesselServerConfigurationTenant tenant)
		{
            bool success = false;
            bool tryNextBackup = true;

            // Without a user name and encrypted password no request is made and only a debug
            // status message is added.
            if (!HaveAllSettingsFetchConfiguration(tenant))
			{
				_applicationLogger.LogThreadInfoMessage("Could not download tenant configuration, credentials are not provided.");
				VesselServerStatus.Instance.AddMessage(MessageLevel.Debug, "Configuration", "Could not download tenant configuration, credentials are not provided.");
				return;
			}

			try
			{
				// If the data connection is refused, no download is tried; success stays false and
				// tryNextBackup true, so the error status below is added, and the connection is
				// still unrequested in finally.
				if (DataConnectionHelper.RequestDataConnection(_applicationLogger, tenant, "Configuration"))
				{
                    string url = OrillaConfigurationUrlHelper.GetEndPointUrl(
                            "clientsettings",
                            tenant?.ServerSettings?.Settings?.BaseUrl);

                    ReloadTenantConfiguration(tenant, url, out success, out tryNextBackup);

                    if (!success)
                    {
                        if (tryNextBackup)
                        {
                            _applicationLogger.LogThreadInfoMessage("Initial configuration download failed, trying backup.");

                            foreach (string backupurl in OrillaConfigurationUrlHelper.BackupUrls)
                            {
                                url = OrillaConfigurationUrlHelper.GetEndPointUrl(
                                    "clientsettings",
                                    backupurl);

                                ReloadTenantConfiguration(tenant, url, out success, out tryNextBackup);

                                if (success) break;

                                if (!tryNextBackup) break;
                            }
                        }
                    }


                }
            }
			catch (Exception e)
			{
				_applicationLogger.LogException(e, "Exception occured during the API REST call");
			}
			finally
			{
				DataConnectionHelper.UnrequestDataConnection(_applicationLogger, "Configuration");
			}

            if (!success)
            {
                if (tryNextBackup)
                {
					VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "Configuration", "An error occurred while downloading the configuration", "more information can be found in the log file.");
				}
            }
        }


        /// <summary>
        /// Performs one POST to settingsUrl and merges the result into the configuration. The body
        /// is the tenant's run log when it has exports or imports, otherwise empty. The out
        /// parameters report the outcome: -1, unlisted status codes and exceptions allow the next
        /// backup URL; 401 and 403 do not; a reply of the wrong settings type returns with both
        /// false.
        /// </summary>
        private void ReloadTenantConfiguration(OrillaVesselServerConfigurationTenant tenant, string settingsUrl, out bool success, out bool tryNextBackup)
        {

            success = false;
            tryNextBackup = false;
            OrillaVesselServerConfiguration newSettings;

            int httpResult = -2;
            Exception exception;
            bool result;
            DateTime ServerTime;

            try
            {

                
                _applicationLogger.LogThreadInfoMessage(@"Downloading configuration from server");

                // A stop during the request makes the check after it throw, so nothing is merged
                // or saved; the catch then reports tryNextBackup true.
                CheckServiceState();

                _applicationLogger.LogThreadInfoMessage($"Starting to execute settings REST request to: {settingsUrl}");

                using (MemoryStream postDataStream = new MemoryStream())
                {
                    using (StreamWriter postDataWriter = new StreamWriter(postDataStream))
                    {
                        RunLogApiRequest log = RunLogApiRequest.GetAndClear(tenant.TenantUid);

                        if (log != null)
                        {
                            if (log.Exports.Any() || log.Imports.Any())
                            {
                                postDataWriter.Write(log.ToString());
                                postDataWriter.Flush();

                                postDataStream.Position = 0;
                            }
                        }

                        // postDataLength is the buffered byte count, 0 when no run log was
                        // written, and the provider copies the whole buffer into the request
                        // stream.
                        newSettings = HttpFetchHelper.StreamPostRestCall<OrillaVesselServerConfiguration>(
                            out exception,
                            out result,
                            out httpResult,
                            out ServerTime,
                            uri: new Uri(settingsUrl),
                            postDataLength: (int)postDataStream.Length,
                            contentType: @"application/json",
                            timeout: TimeSpan.FromMinutes(10),
                            readWriteTimeout: TimeSpan.FromMinutes(10),
                            postDataProvider: fillStream => postDataStream.WriteTo(fillStream),
                            username: tenant.ServerSettings.Settings.Username,
                            password: tenant.ServerSettings.Settings.Password,
                            agent: SystemInfo.GetVesselServerVersion());
                    }
                }

                CheckServiceState();


                if (!result || newSettings == null)
                {
                    SecurityLogger.Log("Settings REST request failed -- see log for more details\r\n");
                    _applicationLogger.LogException(exception, @"Settings REST request failed.");
                    VesselServerStatus.Instance.WasLastApiConnectionSuccessful = false;
                    VesselServerStatus.Instance.LastApiConnection = DateTime.UtcNow;

                    // -1 is treated like the FetchMessagingLimits case for the same code, where
                    // the API could not be reached; it and any unlisted code allow the next backup
                    // URL, while 401 and 403 stop the search.
                    if (httpResult == -1)
					{
                        success = false;
                        tryNextBackup = true;
					}
					else if (httpResult == 401)
                    {
                        VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "Configuration", "The configuration could not be downloaded, because the user name and/or password are empty.");
                        success = false;
                        tryNextBackup = false;
                    }
                    else if (httpResult == 403)
                    {
                        VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "Configuration", "The configuration could not be downloaded, because the user name and/or password are incorrect.");
                        success = false;
                        tryNextBackup = false;
                    }
                    else
                    {
                        VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "Configuration", $"An error occurred while downloading the configuration (status code: {httpResult}).");
                        success = false;
                        tryNextBackup = true;
                    }

                    return;
                }

                // A reply of the wrong settings type is logged and dropped with success and
                // tryNextBackup both false, so no backup URL is tried and no error status is
                // added.
                if (newSettings.SettingsType != @"Orilla Client Settings")
                {
                    _applicationLogger.LogThreadInfoMessage($"Settings REST request successful, but server responded with settingsType: \"{newSettings.SettingsType}\".\r\n{SerializationHelpers.ToJson(newSettings, true)}");
                    return;
                }


                _applicationLogger.LogThreadInfoMessage(@"Settings REST request successful.");

                // The tenant is serialized before and after the merge, and differing JSON strings
                // mark a change; for example, a changed mailbox setting in newSettings.Tenant
                // alters the second string and logs the full new settings.
                string json = SerializationHelpers.ToJson(tenant); //for check if there any changes in the configuration
                // News items are matched by Id and updated in place, before the about info, tenant
                // and configuration updates and the single Save.
                _configuration.NewsItems.Update(
                    newSettings.NewsItems,
                    (x, y) => x.Id == y.Id,
                    (x, y) => x.Update(y));
                _configuration.AboutInfo.Update(newSettings.AboutInfo);
                tenant.Update(newSettings.Tenant);
                _configuration.Update(null);
                _configuration.Save();

                bool hasChanged = SerializationHelpers.ToJson(tenant) != json;

                if (hasChanged)
                {
                    _applicationLogger.LogThreadInfoMessage($"Settings changed. => \r\n{SerializationHelpers.ToJson(newSettings, true)}");
                }

                VesselServerStatus.Instance.WasLastApiConnectionSuccessful = true;
                VesselServerStatus.Instance.LastApiConnection = DateTime.UtcNow;
                VesselServerStatus.Instance.AddMessage(MessageLevel.Information, "Configuration", $"Successfully downloaded the configuration ({(hasChanged ? "with changes" : "no changes")}).");
                // The server time from the reply is compared with the local clock only after a
                // successful merge.
                CheckTimeDifference(ServerTime);

                success = true;
            }
            catch (Exception e)
            {
                _applicationLogger.LogException(e, "Exception occured during the API REST call");
                success = false;
                tryNextBackup = true;
            }
        }


        /// <summary>
        /// Downloads current mailbox usage and limits, sending the same run-log body as the
        /// settings request. Returns null when the data connection is refused, the request fails or
        /// an exception occurs; failures add a status message and are never thrown. The data
        /// connection is released in finally every time.
        /// </summary>
        private OrillaVesselServerMailboxLimits FetchMessagingLimits(OrillaVesselServerConfigurationTenant tenant)
        {
            OrillaVesselServerMailboxLimits newMailboxLimits = null;

            const string hold = "Messaginglimits";
            try
            {
                if (DataConnectionHelper.RequestDataConnection(_applicationLogger, tenant, hold))
                {
                    _applicationLogger.LogThreadInfoMessage(@"Downloading mailbox limits from server");

                    CheckServiceState();

                    Exception exception;
                    bool result;
                    int httpResult;
                    DateTime ServerTime;

                    string url = OrillaConfigurationUrlHelper.GetEndPointUrl(
                            "limits",
                            tenant?.ServerSettings?.Settings?.BaseUrl);

                    _applicationLogger.LogThreadInfoMessage($"Starting to execute mailbox limits REST request to: {url}");

                    using (MemoryStream postDataStream = new MemoryStream())
                    {
                        using (StreamWriter postDataWriter = new StreamWriter(postDataStream))
                        {
                            RunLogApiRequest log = RunLogApiRequest.GetAndClear(tenant.TenantUid);

                            if (log != null)
                            {
                                if (log.Exports.Any() || log.Imports.Any())
                                {
                                    postDataWriter.Write(log.ToString());
                                    postDataWriter.Flush();

                                    postDataStream.Position = 0;
                                }
                            }

                            newMailboxLimits = HttpFetchHelper.StreamPostRestCall<OrillaVesselServerMailboxLimits>(
                                out exception,
                                out result,
                                out httpResult,
                                out ServerTime,
                                uri: new Uri(url),
                                postDataLength: (int)postDataStream.Length,
                                contentType: @"application/json",
                                timeout: TimeSpan.FromMinutes(10),
                                readWriteTimeout: TimeSpan.FromMinutes(10),
                                postDataProvider: fillStream => postDataStream.WriteTo(fillStream),
                                username: tenant.ServerSettings.Settings.Username,
                                password: tenant.ServerSettings.Settings.Password,
                                agent: SystemInfo.GetVesselServerVersion());
                        }
                    }

                    CheckServiceState();

                    // A failed request marks the last API connection as unsuccessful and picks a
                    // status message by code; newMailboxLimits is still returned, which may be
                    // null.
                    if (!result || newMailboxLimits == null)
                    {
                        SecurityLogger.Log("Mailbox limits REST request failed -- see log for more details\r\n");
                        _applicationLogger.LogException(exception, @"Mailbox limits REST request failed.");
                        VesselServerStatus.Instance.WasLastApiConnectionSuccessful = false;
                        VesselServerStatus.Instance.LastApiConnection = DateTime.UtcNow;

                        if (httpResult == -1)
                        {
                            VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "Configuration", $"The mailbox limits could not be downloaded, because the API could not be reached.");
                        }
                        else if (httpResult == 401)
                        {
                            VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "Configuration", "The mailbox limits could not be downloaded, because the user name and/or password are incorrect.");
                        }
                        else
                        {
                            VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "Configuration", $"An error occurred while downloading the mailbox limits (status code: {httpResult}).");
                        }
                    }
                    else
                    {
                        CheckTimeDifference(ServerTime);
                    }


                }

                return newMailboxLimits;
            }
            catch (Exception e)
            {
                _applicationLogger.LogException(e, "Exception occured during the API REST call");
                VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "Configuration", @"An uncaught error occurred while downloading the mailbox limits", e.Message + " | more information can be found in the log file.");
            }
            finally
            {
                DataConnectionHelper.UnrequestDataConnection(_applicationLogger, hold);
            }

            return newMailboxLimits;
        }

        /// <summary>
        /// DateTime.MinValue means the reply carried no server time, so no check is made. A warning
        /// is added when the clocks differ by more than 5 minutes in either direction: a 6-minute
        /// gap gives 360 s &gt; 300 s and warns, a 4-minute gap gives 240 s and does not.
        /// </summary>
        private void CheckTimeDifference(DateTime ServerTime)
        {
            if (ServerTime != DateTime.MinValue)
            {
                int allowedMinutesDifference = 5;  
                if (Math.Abs(DateTime.UtcNow.Subtract(ServerTime).TotalSeconds) > (60 * allowedMinutesDifference))
                {
                    string message = $"Difference between server an local time more than {allowedMinutesDifference} minutes";
                    VesselServerStatus.Instance.AddMessage(MessageLevel.Warning, "ShoreServer", message);
                    _applicationLogger.LogThreadInfoMessage($"Configuration | {message}");
                }
            }
        }


        /// <summary>
        /// Runs only when the tenant has at least one limited mailbox: fetches the limits once,
        /// then checks every outgoing manifest in all out queue subfolders against that single
        /// result. All exceptions are swallowed, so the caller goes on to start the shore session.
        /// </summary>
        private void CheckQueuedMessagesForMessagingLimits()
        {
            try
            {
                if (_configuration.Tenant.HasMessagingLimitedMailboxes())
                {
                    OrillaVesselServerMailboxLimits newMailboxLimits = FetchMessagingLimits(_configuration.Tenant);

                    string tenantOutQueueFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueFolder(_configuration.Tenant.TenantUid);
                    if (Directory.Exists(tenantOutQueueFolder))
                    {
                        foreach (string messageManifestFilePath in Directory.EnumerateFiles(
                            tenantOutQueueFolder,
                            "*.content.msg.manifest.json",
                            SearchOption.AllDirectories))
                        {
                            CheckQueuedMessageForMessagingLimits(
                                messageManifestFilePath,
                                newMailboxLimits);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Checks one outgoing message against the server's limits and either bounces it to the
        /// sender's inbox or adds its size and one message to the in-memory usage. That usage
        /// object is shared across the scan, so queued messages add up: with a 10-message limit and
        /// usage 8, the first two pass (9, then 10) and the third gives 11 &gt; 10 and is bounced.
        /// </summary>
        private void CheckQueuedMessageForMessagingLimits(string manifestFilePath, OrillaVesselServerMailboxLimits limits)
        {
            TaskInfo taskInfo;
            if (!TaskHelpers.TryLockIfExpired("fileLocks", Path.GetFullPath(manifestFilePath), out taskInfo))
            {
                return;
            }

            try
            {
                // Strips "manifest.json" and the preceding dot, e.g.
                // "ab.content.msg.manifest.json" becomes "ab.content.msg".
                string originalFilePath = manifestFilePath.Substring(0, manifestFilePath.Length - @"manifest.json".Length - 1);
                string json;
                if (!FileSystemHelpers.TryReadAllTextShared(manifestFilePath, out json))
                {
                    throw new FileNotFoundException(@"Manifest could not be read", manifestFilePath);
                }

                MessageFileManifest messageFileManifest = SerializationHelpers.FromJson<MessageFileManifest>(json);
                // Inbound manifests, and senders not found among the tenant's mailboxes, are left
                // untouched.
                if (!messageFileManifest.Inbound && _configuration.Tenant.TryFindMailbox(messageFileManifest.SenderAddress, out OrillaVesselServerConfigurationTenantMailbox sendingMailbox, false))
                {
                    if (sendingMailbox.HasMessagingLimit())
                    {
                        long messageSize = MailboxMessagingStatistics.GetMessageSize(originalFilePath);

                        OrillaVesselServerMailboxLimits NewMailboxLimits = limits;
                        OrillaVesselServerConfigurationTenantMailbox updatedmailboxlimit = NewMailboxLimits.GetMailbox(sendingMailbox.MailboxUid);
                        // A mailbox missing from the server's reply is not checked and its usage
                        // is not changed.
                        if (updatedmailboxlimit != null)
                        {
                            string fileMessage = "";


                            if (MessageExceedsMessagingLimits(messageSize, sendingMailbox, updatedmailboxlimit, out fileMessage))
                            {
                                List<string> errorMessage = new List<string>();
                                errorMessage.Add("Messaging limits for this mailbox exceeded.\r\n");

                                _applicationLogger.LogThreadInfoMessage(sendingMailbox.PrimaryAccount + " tried to send an email exceeding the send limit for this mailbox (" + fileMessage + ")");
                                BounceWholeOutgoingMessage(_configuration.Tenant, sendingMailbox, messageFileManifest, manifestFilePath, null, originalFilePath, messageFileManifest.MailboxAddress.GetDomainNameFromEmailAddress(), errorMessage, _applicationLogger);
                            }
                            else
                            {
                                updatedmailboxlimit.CurrentUsage.messages++;
                                updatedmailboxlimit.CurrentUsage.bytes += (int)messageSize;

                            }

                        }
                    }
                }

                taskInfo.UnLock();
            }
            catch (Exception e)
            {
                _applicationLogger.LogException(e, @"An error occurred while processing tenant in queue message manifest.");
                taskInfo.UnLock(TimeSpan.FromMinutes(1));
            }


        }

        /// <summary>
        /// Tests the byte limit first, then the message limit, under the statistics lock; a limit
        /// of 0 or less is off. Example: limit_bytes 1000, usage 900 and a 200-byte message give
        /// 1100 &gt; 1000 and report the byte limit, while a message that exactly reaches the limit
        /// passes. Without CurrentUsage it reports no excess.
        /// </summary>
        private bool MessageExceedsMessagingLimits(long messagesize, OrillaVesselServerConfigurationTenantMailbox mailbox, OrillaVesselServerConfigurationTenantMailbox usagemailbox, out string quotummessage)
        {
            quotummessage = "";

            lock (MailboxMessagingStatistics.Instance)
            {
                if (mailbox.HasMessagingLimit())
                {
                    if (usagemailbox.CurrentUsage!=null)  //will be empty if users exceed the limit and deletes the files!
                    {                                    //so in this case we can't compare to current so let the user out
                        if (mailbox.Outfilter.limit_bytes > 0 && usagemailbox.CurrentUsage.bytes + messagesize > mailbox.Outfilter.limit_bytes)
                        {
                            quotummessage = "message exceeds " + mailbox.Outfilter.cycle + " byte limit";
                            return true;
                        }
                        if (mailbox.Outfilter.limit_messages > 0 && usagemailbox.CurrentUsage.messages + 1 > mailbox.Outfilter.limit_messages)
                        {
                            quotummessage = "message exceeds " + mailbox.Outfilter.cycle + " message limit";
                            return true;
                        }
                    }


                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Drains every control message waiting for the configured tenant, one at a time; a failing
        /// or unknown message is logged and the loop moves on to the next.
        /// </summary>
        private void CheckForInQueueMessages()
		{
			if (_configuration.Tenant == null)
			{
				return;
			}

			Message message;
			while (VesselServerMessageInQueue.Instance.TryDequeueMessage(_configuration.Tenant, out message))
			{
				try
				{
					HandleMessage(message);
				}
				catch (Exception e)
				{
					_applicationLogger.LogException(e, $"An exception occurred while handling message '{message.Name}'.");
				}
			}
		}

		/// <summary>
		/// Only UpdateMailboxInfo is handled, by a new MessageInfoMessageHandlers each time; any
		/// other name throws, and CheckForInQueueMessages logs it.
		/// </summary>
		private void HandleMessage(Message message)
		{
			switch (message.Name)
			{
				case @"UpdateMailboxInfo":
					MessageInfoMessageHandlers handler = new MessageInfoMessageHandlers(_applicationLogger, _configuration);
					handler.Handle(message);
					break;
				default:
					throw new InvalidOperationException($@"Unknown message: '{message.Name}'");
			}
		}


		/// <summary>
		/// Periodic sweep for in-queue manifests that the delivery thread did not finish, such as
		/// ones unlocked for a retry. One sweep runs at a time under the inQueue/foldercheck lock,
		/// released with a 30-second span. Only top-level directories that map to a configured
		/// tenant are scanned, and each manifest goes through the same per-file lock as the
		/// delivery thread.
		/// </summary>
		private void CheckForExpiredInQueueTasks()
		{
			TimeSpan? unlockedFor = TimeSpan.FromSeconds(30);
			TaskInfo taskInfo;
			if (!TaskHelpers.TryLockIfExpired("inQueue", "foldercheck", out taskInfo))
			{
				return;
			}
			try
			{
				foreach (string dir in Directory.GetDirectories(OrillaFileSystemHelpers.GetOrillaVesselRootFolder(), "*", SearchOption.TopDirectoryOnly))
				{
					// A stop aborts the sweep through the exception path, which logs it and still
					// unlocks in finally.
					CheckServiceState();
					string folderName = Path.GetFileName(dir);
					OrillaVesselServerConfigurationTenant tenant;
					if (_configuration.FindTenantByFolderName(folderName, out tenant))
					{
						string inQueueFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantInQueueFolder(tenant.TenantUid);
						if (Directory.Exists(inQueueFolder))
						{
							foreach (string messageManifestFilePath in Directory.EnumerateFiles(inQueueFolder, @"*.content.msg.manifest.json", SearchOption.TopDirectoryOnly))
							{
								CheckServiceState();
								ProcessTenantInQueueMessageManifest(tenant, messageManifestFilePath);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				_applicationLogger.LogException(e, "An error occurred while checking for expired in queue tasks.");
			}
			finally
			{
				taskInfo.UnLock(unlockedFor);
			}
		}


		/// <summary>
		/// Delivers one manifest under a per-file lock keyed by the full manifest path, so the
		/// delivery thread and the sweep never handle the same file at once. An unresolvable path
		/// unlocks with 10 minutes, an exception with 1 minute, success without a span. The
		/// manifest picks the route: inbound to an inbox, outbound non-backup to local delivery or
		/// the out queue, backup copies to the backup folder.
		/// </summary>
		private void ProcessTenantInQueueMessageManifest(OrillaVesselServerConfigurationTenant tenant, string manifestFilePath)
		{
			TaskInfo taskInfo;
			if (!TaskHelpers.TryLockIfExpired("fileLocks", Path.GetFullPath(manifestFilePath), out taskInfo))
			{
				return;
			}
			try
			{
				// Same suffix strip as in CheckQueuedMessageForMessagingLimits, giving the content
				// file path next to the manifest.
				string originalFilePath = manifestFilePath.Substring(0, manifestFilePath.Length - @"manifest.json".Length - 1);

				VesselFolderType vesselFolderType;
				OrillaFileType orillaFileType;
				OrillaVesselServerConfigurationTenant orillaVesselServerConfigurationTenant;
				// The resolved tenant is only a by-product of validating the path; the routing
				// below uses the tenant passed in.
				if (!OrillaFileSystemHelpers.GetOrillaVesselFileAndFolderTypeByFilePath(manifestFilePath, _configuration, out vesselFolderType, out orillaFileType, out orillaVesselServerConfigurationTenant))
				{
					taskInfo.UnLock(TimeSpan.FromMinutes(10));
					return;
				}

				// The resolved type must be a manifest whose content file exists, and neither file
				// may still be in use. Otherwise the file is retried after 10 s, because the writer
				// may still be busy.
				if (orillaFileType != OrillaFileType.MessageFileManifestThatHasMsg || FileSystemHelpers.FileIsInUse(manifestFilePath) || FileSystemHelpers.FileIsInUse(originalFilePath))
				{
					taskInfo.UnLock(TimeSpan.FromSeconds(10));
					return;
				}

				string json;
				if (!FileSystemHelpers.TryReadAllTextShared(manifestFilePath, out json))
				{
					throw new FileNotFoundException(@"Manifest could not be read", manifestFilePath);
				}

				MessageFileManifest messageFileManifest = SerializationHelpers.FromJson<MessageFileManifest>(json);

				if (messageFileManifest.Inbound)
				{
					ProcessTenantInQueueInboundMessageManifest(tenant, messageFileManifest, manifestFilePath, originalFilePath);
				}
				else if (!messageFileManifest.IsBackup)
				{
					ProcessTenantInQueueOutboundMessageManifest(tenant, messageFileManifest, manifestFilePath, originalFilePath);
				}
				else
				{
					ProcessTenantSentMessageBackupManifest(tenant, messageFileManifest, manifestFilePath, originalFilePath);
				}

				taskInfo.UnLock();
			}
			catch (Exception e)
			{
				_applicationLogger.LogException(e, @"An error occurred while processing tenant in queue message manifest.");
				taskInfo.UnLock(TimeSpan.FromMinutes(1));
			}
		}



		/// <summary>
		/// Moves both files of a backup copy from the in queue into the tenant's backup folder
		/// under their own names; no status message or watcher event follows.
		/// </summary>
		private void ProcessTenantSentMessageBackupManifest(OrillaVesselServerConfigurationTenant tenant, MessageFileManifest manifest, string manifestFilePath, string messageFilePath)
		{
			string outQueueFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantBackupFolder(tenant.TenantUid);

			string fileName, filePath;
			fileName = Path.GetFileName(messageFilePath);
			filePath = Path.Combine(outQueueFolder, fileName);

			string manifestFileName, manifestFilePathLocal;
			manifestFileName = Path.GetFileName(manifestFilePath);
			manifestFilePathLocal = Path.Combine(outQueueFolder, manifestFileName);

			FileSystemHelpers.ForciblyMoveFile(ref messageFilePath, filePath);
			FileSystemHelpers.ForciblyMoveFile(ref manifestFilePath, manifestFilePathLocal);
		}

		/// <summary>
		/// Resolves the target mailbox by the manifest's mailbox address. On a miss, the full
		/// configuration download runs, backups and data connection included, and the lookup is
		/// retried; a mailbox still missing or disabled gets an error status and a bounce through
		/// the out queue, which deletes the original files. Otherwise both files move into the
		/// inbox, are marked processed, and the watcher and IMAP hub are notified.
		/// </summary>
		private void ProcessTenantInQueueInboundMessageManifest(OrillaVesselServerConfigurationTenant tenant, MessageFileManifest manifest, string manifestFilePath, string messageFilePath)
		{
			OrillaVesselServerConfigurationTenantMailbox mailbox;
			if (!tenant.TryFindMailbox(manifest.MailboxAddress, out mailbox))
			{
				ReloadTenantConfiguration(tenant);
				if (!tenant.TryFindMailbox(manifest.MailboxAddress, out mailbox) || !mailbox.Enabled)
				{
					_applicationLogger.LogThreadInfoMessage(
						$@"Unable to deliver message to mailbox {manifest.MailboxAddress}, because it {(mailbox == null ? "could not be found" : "is disabled.")}.");

					VesselServerStatus.Instance.AddMessage(
						MessageLevel.Error,
						@"MailProcessor",
						$@"Unable to deliver new incoming message {manifest.MessageId} (mailbox {(mailbox != null ? "disabled" : "not found")}).",
						mailbox != null && mailbox.CrewMailbox && !Debugger.IsAttached ?
							@"No additional details are available, because this message is sent to a crew mailbox." :
							manifest.ToAdditionalDetailsString());

                    List<string> errorMessage = new List<string>();
					errorMessage.Add("\r\nThe email account that you tried to reach does not exist. Please try\r\ndouble-checking the recipient's email address for typos or\r\nunnecessary spaces\r\n");
					// The bounce's sending domain comes from the first recipient, so Recipients
					// must contain at least one entry.
					BounceWholeIncomingMessage(tenant, manifest, manifestFilePath, null, messageFilePath, manifest.Recipients[0].GetDomainNameFromEmailAddress(), errorMessage, _applicationLogger);
					return;
				}
			}

			string inboxFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantInboxFolder(tenant.TenantUid, mailbox.MailboxUid);

			string fileName = Path.GetFileName(messageFilePath);
			string filePath = Path.Combine(inboxFolder, fileName);

			string manifestFileName = Path.GetFileName(manifestFilePath);
			string manifestFilePathLocal = Path.Combine(inboxFolder, manifestFileName);

			// The content file is moved before the manifest, so the inbox never holds the manifest
			// without its content file.
			FileSystemHelpers.ForciblyMoveFile(ref messageFilePath, filePath);
			FileSystemHelpers.ForciblyMoveFile(ref manifestFilePath, manifestFilePathLocal);
			
			SecurityLogger.LogMessageActivity(@"New message received from shore server and moved to user's inbox", manifest);

			VesselServerStatus.Instance.processedMessageFileCache.SetProcessed(fileName);
			VesselServerStatus.Instance.processedMessageFileCache.SetProcessed(manifestFileName);
            VesselServerStatus.Instance.AddMessage(
				MessageLevel.Information,								
                @"MailProcessor",
				$@"New message {manifest.MessageId} was received from Shore Server and moved to the recipient's inbox.",
				mailbox.CrewMailbox && !Debugger.IsAttached ?
					@"No additional details are available, because this message is sent to a crew mailbox." :
					manifest.ToAdditionalDetailsString());

            // Raises the watcher event for the new manifest location explicitly, in addition to
            // any notification from the file system.
            OrillaEventHubBase.FileSystem.TriggerEvent(this, manifestFilePathLocal);

            _imapEventHub?.FileCreated(manifestFilePath);
        }

        /// <summary>
        /// Chooses one of three routes. If the first recipient is a tenant mailbox that allows
        /// internal bypass, the message goes straight to its inbox. If the recipient is not a
        /// tenant mailbox and the sender may only send internally, the message is bounced. Every
        /// other case, including an unknown sender, moves both files into an out queue subfolder
        /// and may force a shore connection.
        /// </summary>
        private void ProcessTenantInQueueOutboundMessageManifest(OrillaVesselServerConfigurationTenant tenant, MessageFileManifest manifest, string manifestFilePath, string messageFilePath)
		{
			OrillaVesselServerConfigurationTenantMailbox senderMailbox;
			
			
			string fileName = Path.GetFileName(messageFilePath);
			string manifestFileName = Path.GetFileName(manifestFilePath);

			if (tenant.TryFindMailbox(manifest.MailboxAddress, out senderMailbox))
			{
				OrillaVesselServerConfigurationTenantMailbox recipientMailbox;
				if (tenant.TryFindMailbox(manifest.Recipients[0], out recipientMailbox))
				{
					if (recipientMailbox.InternalByPassAllowed)
					{
						// Deliver internal messages directly...

						string destinationInboxFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantInboxFolder(tenant.TenantUid, recipientMailbox.MailboxUid);

						string filePath = Path.Combine(destinationInboxFolder, fileName);
						string manifestFilePathLocal = Path.Combine(destinationInboxFolder, manifestFileName);

						// The sender's copy is taken before the content file moves and gets a new
						// message id; the recipient's copy, taken after the manifest is rewritten,
						// keeps the id from the inbox manifest name.
						QueueBackupIfNeeded(tenant, senderMailbox, manifest, manifestFilePath, messageFilePath, false);

						FileSystemHelpers.ForciblyMoveFile(ref messageFilePath, filePath);

						// The manifest is rewritten as inbound for the recipient and saved at the
						// inbox location; the in-queue manifest is then deleted rather than moved.
						manifest.Inbound = true;
						manifest.MailboxAddress = recipientMailbox.PrimaryAccount;

						SerializationHelpers.ToJsonFile(manifest, manifestFilePathLocal);

						QueueBackupIfNeeded(tenant, recipientMailbox, manifest, manifestFilePathLocal, filePath, true);

						FileSystemHelpers.ForciblyDeleteFile(manifestFilePath);

						SecurityLogger.LogMessageActivity(@"New local message directly moved to user's inbox", manifest);

                        VesselServerStatus.Instance.AddMessage(
							MessageLevel.Information,
							@"MailProcessor",
							$@"New internal message {manifest.MessageId} was directly moved to the recipient's inbox.",
							senderMailbox.CrewMailbox && !Debugger.IsAttached ? 
								@"No additional details are available, because this message was sent from a crew mailbox." : 
								(recipientMailbox.CrewMailbox && !Debugger.IsAttached ? 
									@"No additional details are available, because this message is sent to a crew mailbox." : 
									manifest.ToAdditionalDetailsString()));

						OrillaEventHubBase.FileSystem.TriggerEvent(this, manifestFilePathLocal);

                        _imapEventHub?.FileCreated(manifestFilePathLocal);
                        return;
					}
				}
				else
				{
					if (senderMailbox.InternalSendingOnly)
					{
						VesselServerStatus.Instance.AddMessage(
							MessageLevel.Warning, 
							@"MailProcessor", 
							$@"Unable to deliver message {manifest.MessageId}, because the mailbox may only send internal messages.");

                        List<string> errorMessage = new List<string>();
						errorMessage.Add("Mailbox can only send internal messages\r\n");
						BounceWholeOutgoingMessage(tenant, senderMailbox, manifest, manifestFilePath, null, messageFilePath, manifest.MailboxAddress.GetDomainNameFromEmailAddress(), errorMessage, _applicationLogger);
						return;
					}
				}
			}
			
			FileInfo fileinfo = new FileInfo(messageFilePath);
			string outQueueFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueFolder(tenant.TenantUid);
			// DetermineOutQueue picks the subfolder from the content file and the sender's
			// priority settings, which are null for an unknown sender.
			string innerFolder = Path.Combine(outQueueFolder, OutQueue.DetermineOutQueue(fileinfo,senderMailbox ?.OutboundPrioritySettings));

			string filePathLocal = Path.Combine(innerFolder, fileName);
			string manifestFilePathLocalInner = Path.Combine(innerFolder, manifestFileName);

			// Content file first, each move followed by an explicit watcher event: the content
			// event runs the priority check in _FileSystem_OnFileAvailableAfterChange, and the
			// manifest follows into the same subfolder.
			FileSystemHelpers.ForciblyMoveFile(ref messageFilePath, filePathLocal);

            OrillaEventHubBase.FileSystem.TriggerEvent(this, filePathLocal);

			FileSystemHelpers.ForciblyMoveFile(ref manifestFilePath, manifestFilePathLocalInner);
            OrillaEventHubBase.FileSystem.TriggerEvent(this, manifestFilePathLocalInner);

            SecurityLogger.LogMessageActivity(@"New message queued for sending to shore server", manifest);
			VesselServerStatus.Instance.AddMessage(
				MessageLevel.Information,
				@"MailProcessor",
				$@"New message {manifest.MessageId} was queued for sending to Shore Server.",
				(senderMailbox != null && senderMailbox.CrewMailbox && !Debugger.IsAttached) ?
					@"No additional details are available, because this message was sent from a crew mailbox." :
					manifest.ToAdditionalDetailsString());

            // Checks again with logging on, so the status shows why a connection starts; with
            // force false, ConnectToShoreIfNeeded still connects once the interval lock has
            // expired.
            bool force = ShouldForceConnection(
				tenant.ServerSettings.ShoreServer,
				outQueueFolder,
				filePathLocal,
				true);

			ConnectToShoreIfNeeded(tenant, force);

            
        }

        /// <summary>
        /// Only for mailboxes with SendInternalCopyToShore: writes a copy of the content file and a
        /// clone of the manifest flagged IsBackup into the normal out queue, so the copy is sent to
        /// shore like any outgoing message. With keepFileNames the id comes from the manifest file
        /// name, otherwise a new id is created. Only the content file raises a watcher event.
        /// </summary>
        private void QueueBackupIfNeeded(
			OrillaVesselServerConfigurationTenant tenant,
			OrillaVesselServerConfigurationTenantMailbox mailbox,
			MessageFileManifest manifest,
			string manifestFilePath,
			string messageFilePath,
			bool keepFileNames)
		{

			if (!mailbox.SendInternalCopyToShore)
			{
				return;
			}

			MessageFileManifest backupManifest = manifest.Clone();
			backupManifest.IsBackup = true;

			string outQueueFolder = Path.Combine(
				OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueFolder(tenant.TenantUid), 
				@"normal");

			string newFilePathId = @"";
			if (keepFileNames)
            {
				newFilePathId = GetMessageIdFromFullPath(manifestFilePath);
			}
            else
            {
				newFilePathId = OrillaEmailHelpers.CreateNewMessageInstanceId();
			}
            

			string newManifestFile = Path.Combine(outQueueFolder, $@"{newFilePathId}.content.msg.manifest.json");
			string newContentFile = Path.Combine(outQueueFolder, $@"{newFilePathId}.content.msg");

			FileSystemHelpers.CopyFile(ref messageFilePath, newContentFile);
            OrillaEventHubBase.FileSystem.TriggerEvent(this, newContentFile);


			FileSystemHelpers.ForciblyPrepareTargetFilePath(newManifestFile);
			SerializationHelpers.ToJsonFile(backupManifest, newManifestFile, true);

		}

		/// <summary>
		/// Takes the part of the file name before the first dot: "ab12.content.msg.manifest.json"
		/// loses ".json" to give "ab12.content.msg.manifest", and splitting on dots yields "ab12".
		/// An empty result, such as from a name starting with a dot, or an exception, leads to a
		/// new id.
		/// </summary>
		private string GetMessageIdFromFullPath(string manifestFilePath)
		{

			string id = "";

			try
			{
				id = Path.GetFileNameWithoutExtension(manifestFilePath).Split('.').First();

			}
			catch 
			{ 
			}

			if (string.IsNullOrWhiteSpace(id))
            {
				id = OrillaEmailHelpers.CreateNewMessageInstanceId();
            }

			return id;
		}


        /// <summary>
        /// Decides whether a queued outgoing message should open a shore connection now. With
        /// high-importance auto connect on, High importance, High or Highest X-Priority, or Urgent
        /// priority forces. Otherwise the threshold applies: 0 never forces, 1 always forces
        /// without counting, and any other N counts every *.content.msg below the out queue folder,
        /// e.g. threshold 5 forces once 5 are queued.
        /// </summary>
        private static bool ShouldForceConnection(
			OrillaVesselServerConfigurationTenantServerSettingsShoreServer shoreServer, 
			string outQueueFolder, 
			string messageFilePath,
			bool logMessage)
		{
			bool force = false;
			if (shoreServer.AutoConnectForOutgoingMessagesWithHighImportance)
			{
				int attempts = 0;
				MimeMessage mimeMessage = null;
				// Each failed Load waits one second; after three failures mimeMessage stays null
				// and only the threshold rule applies.
				while (mimeMessage == null && attempts < 3)
				{
					try
					{
						attempts++;
						mimeMessage = MimeMessage.Load(messageFilePath);
					}
					catch
					{
						Thread.Sleep(1000);
					}
				}
				if (mimeMessage != null && (mimeMessage.Importance == MessageImportance.High || mimeMessage.XPriority == XMessagePriority.High || mimeMessage.XPriority == XMessagePriority.Highest || mimeMessage.Priority == MessagePriority.Urgent))
				{
					force = true;
					if (logMessage)
					{
						VesselServerStatus.Instance.AddMessage(MessageLevel.Information, "ShoreServer", "An outgoing message with high priority was queued for sending to the Shore Server. A connection will now be automatically initiated.");
					}
				}
			}
			if (!force)
			{
				uint autoConnectForOutgoingMessagesThreshold = shoreServer.AutoConnectForOutgoingMessagesThreshold;
				if (autoConnectForOutgoingMessagesThreshold != 0U)
				{
					if (autoConnectForOutgoingMessagesThreshold == 1U)
					{
						force = true;
						if (logMessage)
						{
							VesselServerStatus.Instance.AddMessage(
								MessageLevel.Information, 
								"ShoreServer", 
								"There is 1 outgoing message queued for sending to the Shore Server. A connection will now be automatically initiated.");
						}
					}
					else
					{
						int queuedMessageCount = new DirectoryInfo(outQueueFolder).GetFiles("*.content.msg", SearchOption.AllDirectories).Length;
						force = queuedMessageCount >= shoreServer.AutoConnectForOutgoingMessagesThreshold;
						if (force)
						{
							if (logMessage)
							{
								VesselServerStatus.Instance.AddMessage(
									MessageLevel.Information, 
									"ShoreServer", 
									$"There are {queuedMessageCount} outgoing messages queued for sending to the Shore Server. A connection will now be automatically initiated.");
							}
						}
					}
				}
			}
			return force;
		}


		private void CheckTenantShoreConnections(bool force = false)
		{
			if (_configuration.Tenant != null)
			{
				ConnectToShoreIfNeeded(_configuration.Tenant, force);
			}
		}


		/// <summary>
		/// Starts at most one client session per tenant, guarded by the OrillaClient lock on the
		/// tenant out queue folder; with IntervalSeconds 0 only forced calls connect. The lock
		/// passes to the socket handler, and OnOrillaClientHandlerCompleted unlocks it with the
		/// interval, so the interval counts from the end of a session. Early exits unlock with the
		/// time left, the interval, or 10 seconds when no handler is free.
		/// </summary>
		private void ConnectToShoreIfNeeded(OrillaVesselServerConfigurationTenant tenant, bool force)
		{
			if (tenant.ServerSettings.ShoreServer.IntervalSeconds == 0 && !force)
			{
				return;
			}

			string tenantQueueOutFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueFolder(tenant.TenantUid);

			TaskInfo taskInfo;
			if (!TaskHelpers.TryLock(@"OrillaClient", tenantQueueOutFolder, out taskInfo)) return;
			bool dataConnectionRequested = false;
			try
			{
				// A non-forced call before expiry puts the lock back for the time left, e.g. an
				// expiry 20 s ahead unlocks for 20 s, so the schedule is not moved.
				if (!force && !taskInfo.IsExpired())
				{
					taskInfo.UnLock(taskInfo.Expires - DateTime.UtcNow);
					return;
				}

				// Address, user name, password, base URL and a non-zero port are all required;
				// otherwise the next attempt waits one interval, which is a zero span when
				// IntervalSeconds is 0 and the call was forced.
				if (string.IsNullOrWhiteSpace(tenant.ServerSettings.ShoreServer.Address)
				    || string.IsNullOrWhiteSpace(tenant.ServerSettings.Settings.Username)
				    || string.IsNullOrWhiteSpace(tenant.ServerSettings.Settings.Password)
				    || string.IsNullOrWhiteSpace(tenant.ServerSettings.Settings.BaseUrl)
				    || tenant.ServerSettings.ShoreServer.Port == 0)
				{
					taskInfo.UnLock(TimeSpan.FromSeconds(tenant.ServerSettings.ShoreServer.IntervalSeconds));
					VesselServerStatus.Instance.AddMessage(MessageLevel.Debug, "ShoreServer", "Skipping connection to Shore Server, because the configuration is invalid.");
					return;
				}

				// A refused data connection is still unrequested, and the next attempt waits one
				// interval.
				if (!DataConnectionHelper.RequestDataConnection(_applicationLogger, tenant, @"ShoreServer"))
				{
					DataConnectionHelper.UnrequestDataConnection(_applicationLogger, @"ShoreServer");
					taskInfo.UnLock(TimeSpan.FromSeconds(tenant.ServerSettings.ShoreServer.IntervalSeconds));
					return;
				}
				dataConnectionRequested = true;

				SocketHandlerBase socketHandler;
				_orillaClientPool.Pop(out socketHandler);

				if (socketHandler == null)
				{
					// No free socket handler: the data connection is released and the next
					// attempt is allowed after 10 s.
					DataConnectionHelper.UnrequestDataConnection(_applicationLogger, @"ShoreServer");
					taskInfo.UnLock(TimeSpan.FromSeconds(10));
					return;
				}

                // Backups are queued only once a socket handler is available, just before the
                // session starts.
                if (_configuration.Tenant.SendSettingsBackup)
                {
					QueueSettingsBackupMessage();
                }

				if (_configuration.Tenant.SendMailInfoBackup)
				{
					QueueMailInfoDataBaseBackupMessage();
				}

				// The cast requires the pool named OrillaClient to hold OrillaClientSocketHandler
				// instances. Removing before adding keeps one completion subscription on a reused
				// handler.
				OrillaClientSocketHandler orillaClientSocketHandler = (OrillaClientSocketHandler)socketHandler;
				orillaClientSocketHandler.TaskInfo = taskInfo;
				orillaClientSocketHandler.Tenant = tenant;
				orillaClientSocketHandler.OnCompleted -= OnOrillaClientHandlerCompleted;
				orillaClientSocketHandler.OnCompleted += OnOrillaClientHandlerCompleted;

				// Over-limit outgoing messages are bounced before the session starts; the bounce
				// deletes their files, so this session does not send them.
				CheckQueuedMessagesForMessagingLimits();

				// The session runs on a thread pool thread; from here on
				// OnOrillaClientHandlerCompleted releases the lock and the data connection, not
				// this method.
				ThreadPool.QueueUserWorkItem(orillaClientSocketHandler.StartHandlingSocket);
				
			}
			catch (Exception e)
			{
				_applicationLogger.LogException(e, @"An error occurred while connecting to the shore server.");
				if (dataConnectionRequested)
				{
					DataConnectionHelper.UnrequestDataConnection(_applicationLogger, @"ShoreServer");
				}
				taskInfo.UnLock(TimeSpan.FromSeconds(tenant.ServerSettings.ShoreServer.IntervalSeconds));
			}
		}


		/// <summary>
		/// Completion side of ConnectToShoreIfNeeded: releases the data connection, detaches
		/// itself, unlocks the tenant lock with one interval and clears TaskInfo so a reused
		/// handler does not keep the old lock.
		/// </summary>
		private void OnOrillaClientHandlerCompleted(object sender, System.EventArgs e)
		{
			OrillaClientSocketHandler orillaClientSocketHandler = (OrillaClientSocketHandler)sender;

			DataConnectionHelper.UnrequestDataConnection(_applicationLogger, @"ShoreServer");

			orillaClientSocketHandler.OnCompleted -= OnOrillaClientHandlerCompleted;
			orillaClientSocketHandler.TaskInfo.UnLock(TimeSpan.FromSeconds(orillaClientSocketHandler.Tenant.ServerSettings.ShoreServer.IntervalSeconds));
			orillaClientSocketHandler.TaskInfo = null;
		}


		/// <summary>
		/// Moves files from each tenant's hold folder back into an out queue once their holdqueue
		/// entry is free or older than 2 minutes, raising a watcher event for each new path. One
		/// sweep runs at a time, released with a 30-second span; the subfolder is chosen without
		/// sender priority settings.
		/// </summary>
		private void CheckForExpiredHoldQueueTasks()
		{
			TimeSpan? unlockedFor = TimeSpan.FromSeconds(30);
			TaskInfo taskInfo;
			if (!TaskHelpers.TryLockIfExpired("outQueue.hold", "foldercheck", out taskInfo))
			{
				return;
			}
			try
			{
				foreach (string dir in Directory.GetDirectories(OrillaFileSystemHelpers.GetOrillaVesselRootFolder(), "*", SearchOption.TopDirectoryOnly))
				{
					string folderName = Path.GetFileName(dir);
					OrillaVesselServerConfigurationTenant tenant;
					if (_configuration.FindTenantByFolderName(folderName, out tenant))
					{
						string tenantQueueOutHoldFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueHoldFolder(tenant.TenantUid);
						if (Directory.Exists(tenantQueueOutHoldFolder))
						{
							// "*content*" matches content files and their manifests alike, so both
							// move back together.
							foreach (string outgoingMessageFilePath in Directory.GetFiles(tenantQueueOutHoldFolder, "*content*", SearchOption.TopDirectoryOnly))
							{
								if (TaskHelpers.NotLockedOrExpired("holdqueue", outgoingMessageFilePath, TimeSpan.FromMinutes(2), false))
								{
									FileInfo fileInfo = new FileInfo(outgoingMessageFilePath);
									string newPath = Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueFolder(tenant.TenantUid), OutQueue.DetermineOutQueue(fileInfo, null), Path.GetFileName(outgoingMessageFilePath));

									FileSystemHelpers.ForciblyMoveFile(outgoingMessageFilePath, newPath);
                                    OrillaEventHubBase.FileSystem.TriggerEvent(this, newPath);

									_applicationLogger.LogHandlerFlowMessage(null, $@"moved failed outgoing file back to tenant out queue (after 2 minutes) => {newPath}");
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				_applicationLogger.LogException(e, "An error occurred while checking for expired hold queue tasks.");
			}
			finally
			{
				taskInfo.UnLock(unlockedFor);
			}
		}

		/// <summary>
		/// Static sweep called with a tenant and logger: moves every file with "content" in its
		/// name from the tenant transactions folder into an out queue subfolder and raises a
		/// watcher event with no sender. One run per tenant at a time, released with 30 seconds; a
		/// missing folder ends it early, still through finally.
		/// </summary>
		public static void CheckForExpiredTenantSynchronizedEventTasks(IServiceLogger logger, OrillaVesselServerConfigurationTenant tenant)
		{
			TimeSpan? unlockedFor = TimeSpan.FromSeconds(30);
			TaskInfo taskInfo;
			if (!TaskHelpers.TryLockIfExpired("TenantSynchronized", tenant.TenantUid.ToString(), out taskInfo))
			{
				return;
			}
			try
			{
				string transactionFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantTransactionsFolder(tenant.TenantUid);
				
				if (!Directory.Exists(transactionFolder))
				{
					return;
				}
				foreach (string outgoingMessageFilePath in Directory.GetFiles(transactionFolder, "*content*", SearchOption.TopDirectoryOnly))
				{
					FileInfo fileInfo = new FileInfo(outgoingMessageFilePath);
					string newPath = Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueFolder(tenant.TenantUid), OutQueue.DetermineOutQueue(fileInfo, null), Path.GetFileName(outgoingMessageFilePath));

					FileSystemHelpers.ForciblyMoveFile(outgoingMessageFilePath, newPath);

					OrillaEventHubBase.FileSystem.TriggerEvent(null, newPath);

					logger.LogHandlerFlowMessage(null, $@"moved orphaned file tenant in queue (after Vessel<->Shore synchronization completed) => {newPath}");
				}
			}
			catch (Exception e)
			{
				logger.LogException(e, "An error occurred while checking for expired tenant synchronized event tasks.");
			}
			finally
			{
				taskInfo.UnLock(unlockedFor);
			}
		}

		/// <summary>
		/// Runs under a lock released with a 30-minute span. Inbox files that belong to no mailbox
		/// are moved aside or deleted after 2 days, in-queue content files that resolve to a known
		/// inbox are moved, other in-queue content files are deleted after 31 days, and mailbox
		/// statistics are cleaned last. Errors for single files are logged and the scan continues.
		/// </summary>
		private void CheckForMaintenanceTasks()
		{
			TimeSpan? unlockedFor = TimeSpan.FromMinutes(30);
			TaskInfo taskInfo;
			if (!TaskHelpers.TryLockIfExpired("maintenance", "foldercheck", out taskInfo))
			{
				return;
			}
			try
			{
				foreach (string dir in Directory.GetDirectories(OrillaFileSystemHelpers.GetOrillaVesselRootFolder(), "*", SearchOption.TopDirectoryOnly))
				{
					string folderName = Path.GetFileName(dir);
					OrillaVesselServerConfigurationTenant tenant;
					if (_configuration.FindTenantByFolderName(folderName, out tenant))
					{
						string tenantInboxesFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantInboxesFolder(tenant.TenantUid);
						if (Directory.Exists(tenantInboxesFolder))
						{
							foreach (string fileName in Directory.GetFiles(tenantInboxesFolder, "*content*", SearchOption.AllDirectories))
							{
								try
								{
									OrillaVesselServerConfigurationTenant fileTenant;
									OrillaVesselServerConfigurationTenantMailbox orillaVesselServerConfigurationTenantMailbox;
									// A file counts as orphaned only when its path does not
									// resolve to a known inbox and its folder name matches no
									// mailbox inbox folder.
									if (OrillaFileSystemHelpers.GetOrillaVesselFolderTypeByFilePath(fileName, _configuration, out fileTenant) != VesselFolderType.EnabledTenantInboxKnown && !_configuration.FindMailboxByInboxFolderName(Path.GetFileName(Path.GetDirectoryName(fileName)), out orillaVesselServerConfigurationTenantMailbox))
									{
										FileInfo fileInfo = new FileInfo(fileName);
										if (DateTime.UtcNow - fileInfo.CreationTimeUtc > TimeSpan.FromDays(2.0))
										{
											string folderName2 = Path.GetFileName(Path.GetDirectoryName(fileName));
											if (folderName2 != null && folderName2.StartsWith(@"inbox_#", StringComparison.OrdinalIgnoreCase))
											{
												// Target is the tenant directory, then
												// orphaned_inboxes, then the inbox folder name, then
												// the file name; an existing file there is left
												// alone and the source stays for the next run.
												string move = Path.Combine(dir, OrphanedInboxesFolderName, folderName2, Path.GetFileName(fileName));
												if (!File.Exists(move) && FileSystemHelpers.ForciblyMoveFile(fileName, move))
												{
													this._applicationLogger.LogHandlerFlowMessage(null, $@"moved mail of an unconfigured mailbox aside (after 2 days) => {move}");
												}
											}
											else if (FileSystemHelpers.ForciblyDeleteFile(fileName))
											{
												this._applicationLogger.LogHandlerFlowMessage(null, $@"deleted orphaned mailbox file (after 2 days) => {fileName}");
											}
										}
									}
								}
								catch (Exception e)
								{
									_applicationLogger.LogException(e, "An error occurred while checking for maintenance tasks (inboxes folder).");
								}
							}
						}
						string fileName2 = OrillaFileSystemHelpers.GetOrillaVesselTenantInQueueFolder(tenant.TenantUid);
						if (Directory.Exists(fileName2))
						{
							foreach (string fileName3 in Directory.GetFiles(fileName2, "*content*", SearchOption.TopDirectoryOnly))
							{
								try
								{
									OrillaVesselServerConfigurationTenant orillaVesselServerConfigurationTenant;
									// In-queue files that resolve to a known inbox are moved to
									// the in-queue folder under their own name; other files are
									// deleted once their creation time is more than 31 days old.
									if (OrillaFileSystemHelpers.GetOrillaVesselFolderTypeByFilePath(fileName3, this._configuration, out orillaVesselServerConfigurationTenant) == VesselFolderType.EnabledTenantInboxKnown)
									{
										if (FileSystemHelpers.ForciblyMoveFile(fileName3, Path.Combine(fileName2, Path.GetFileName(fileName3))))
										{
											_applicationLogger.LogHandlerFlowMessage(null, $@"moved orphaned mailbox file to in queue => {fileName3}");
										}
									}
									else
									{
										FileInfo fileInfo2 = new FileInfo(fileName3);
										if (DateTime.UtcNow - fileInfo2.CreationTimeUtc > TimeSpan.FromDays(31.0) && FileSystemHelpers.ForciblyDeleteFile(fileName3))
										{
											_applicationLogger.LogHandlerFlowMessage(null, $@"deleted orphaned in queue file (after 31 days) => {fileName3}");
										}
									}
								}
								catch (Exception e)
								{
									_applicationLogger.LogException(e, "An error occurred while checking for maintenance tasks (in queue folder).");
								}
							}
						}
					}
				}

				CleanupMailboxStatistics();
			}
			catch (Exception e)
			{
				_applicationLogger.LogException(e, @"An error occurred while checking for maintenance tasks.");
			}
			finally
			{
				taskInfo.UnLock(unlockedFor);
			}
		}

        /// <summary>
        /// Takes the same lock as MessageExceedsMessagingLimits, so cleanup never overlaps a limit
        /// check.
        /// </summary>
        private void CleanupMailboxStatistics()
        {
			lock (MailboxMessagingStatistics.Instance)
            {
				MailboxMessagingStatistics.Instance.Cleanup();
            }
        }

        /// <summary>
        /// Turns an inbound message into a failure notice for its sender, from mailer-daemon at
        /// domainName, written as a new outbound message into the out queue. Non-inbound manifests
        /// throw and are logged. A message already marked undeliverable or carrying the notice
        /// subject gets no notice, so a failed notice never produces another one. The original
        /// files are deleted in finally either way.
        /// </summary>
        private static void BounceWholeIncomingMessage(OrillaVesselServerConfigurationTenant tenant, MessageFileManifest messageFileManifest, string messageManifestFilePath, MimeMessage inboundMessage, string messageFilePath, string domainName, List<string> errorMessages, IServiceLogger logger)
		{
			try
			{
				if (!messageFileManifest.Inbound)
				{
					throw new InvalidOperationException();
				}
				if (inboundMessage == null)
				{
					inboundMessage = MimeMessage.Load(messageFilePath);
				}
				if (!messageFileManifest.IsUndeliverableMsg && !(inboundMessage.Subject == "Delivery Status Notification (Failure)"))
				{
					string sender = messageFileManifest.SenderAddress;
					MimeMessage outboundMessage = new MimeMessage();
					outboundMessage.From.Add(new MailboxAddress("Mail Delivery Subsystem", $"mailer-daemon@{domainName}"));
					outboundMessage.To.Add(MailboxAddress.Parse(sender));
					outboundMessage.Subject = "Delivery Status Notification (Failure)";
					BodyBuilder bodyBuilder = new BodyBuilder();
					// The whole original file is read as UTF-8 text and embedded in the body; the
					// HTML version encodes every inserted value, and an "s" is added for more than
					// one recipient.
					bodyBuilder.TextBody = string.Format("Delivery to the following recipient{0} failed permanently:\r\n\r\n    {1}\r\n\r\nTechnical details of permanent failure:\r\nPort-IT Orilla Mail - tried to deliver your message, but it was rejected by the server for the recipient domain {2} by {3}.\r\n\r\nThe error that the other server returned was:\r\n{4}\r\n----- Original message -----\r\n\r\n{5}\r\n", new object[]
					{
						(messageFileManifest.Recipients.Length > 1) ? "s" : "",
						string.Join("\r\n\t", messageFileManifest.Recipients),
						messageFileManifest.Recipients[0].GetDomainNameFromEmailAddress(),
						domainName,
						string.Join("\r\n", errorMessages),
						File.ReadAllText(messageFilePath, Encoding.UTF8)
					});
					bodyBuilder.HtmlBody = string.Format("Delivery to the following recipient{0} failed permanently:<br/>\r\n<br/>\r\n&nbsp;&nbsp;&nbsp;&nbsp;{1}<br/>\r\n<br/>\r\nTechnical details of permanent failure:<br/>\r\nPort-IT Orilla Mail - tried to deliver your message, but it was rejected by the server for the recipient domain {2} by {3}.<br/>\r\n<br/>\r\nThe error that the other server returned was:<br/>\r\n{4}<br/>\r\n<br/>\r\n----- Original message -----<br/>\r\n<br/>\r\n<p style=\"white-space:pre-wrap\">\r\n{5}\r\n</p>\r\n", new object[]
					{
						(messageFileManifest.Recipients.Length > 1) ? "s" : "",
						string.Join("<br/>\r\n&nbsp;&nbsp;&nbsp;&nbsp;", messageFileManifest.Recipients.Select(r => HtmlEncode(r))),
						HtmlEncode(messageFileManifest.Recipients[0].GetDomainNameFromEmailAddress()),
						HtmlEncode(domainName),
						string.Join("<br/>\r\n", errorMessages.Select(m => HtmlEncode(m))),
						HtmlEncode(File.ReadAllText(messageFilePath, Encoding.UTF8))
					});
					outboundMessage.Body = bodyBuilder.ToMessageBody();
					// The notice's manifest is a clone with no failures, a fresh Created tick
					// count also used as NextRetry, the direction flipped to outbound, and sender,
					// recipient and subject taken from the notice.
					MessageFileManifest undeliverableManifest = messageFileManifest.Clone();
					undeliverableManifest.FailureCount = 0;
					undeliverableManifest.Created = DateTime.UtcNow.Ticks;
					undeliverableManifest.NextRetry = undeliverableManifest.Created;
					undeliverableManifest.Inbound = !messageFileManifest.Inbound;
					undeliverableManifest.IsUndeliverableMsg = true;
					undeliverableManifest.SenderAddress = ((MailboxAddress)outboundMessage.From[0]).Address;
					undeliverableManifest.SenderName = outboundMessage.From[0].Name;
					undeliverableManifest.Recipients = new string[]
					{
						((MailboxAddress)outboundMessage.To[0]).Address
					};
					undeliverableManifest.Subject = outboundMessage.Subject;
					FileInfo fileInfo = new FileInfo(messageFilePath);
					string messageInstanceId = OrillaEmailHelpers.CreateNewMessageInstanceId();
					// The out queue subfolder is chosen from the original content file and the
					// notice gets a new id; content is written before the manifest, each followed
					// by a watcher event.
					string path = Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueFolder(tenant.TenantUid), OutQueue.DetermineOutQueue(fileInfo, null), $"{messageInstanceId}.content.msg");
					string manifestPath = $"{path}.manifest.json";
					
					FileSystemHelpers.ForciblyPrepareTargetFilePath(path);
					outboundMessage.WriteTo(path);

                    OrillaEventHubBase.FileSystem.TriggerEvent(null, path);


                    SerializationHelpers.ToJsonFile(undeliverableManifest, manifestPath, true);
                    OrillaEventHubBase.FileSystem.TriggerEvent(null, manifestPath);

					SecurityLogger.LogMessageActivity($"New inbound undeliverable message found\r\nReason   :{TrimMsg(bodyBuilder.TextBody)}", undeliverableManifest);
					SecurityLogger.LogMessageActivity($"New undeliverable message queued for sending to vessel server\r\nReason   :{TrimMsg(bodyBuilder.TextBody)}", undeliverableManifest);
					return;
				}
			}
			catch (Exception e)
			{
				logger.LogException(e, @"MailProcessinghandler could not bounce message");
			}
			finally
			{
				FileSystemHelpers.ForciblyDeleteFile(messageManifestFilePath);
				FileSystemHelpers.ForciblyDeleteFile(messageFilePath);
			}
		}

		/// <summary>
		/// Counterpart for outgoing messages: the notice goes directly into the sender mailbox's
		/// inbox, from mailer-daemon at the sender's domain, and the IMAP hub is told. Inbound
		/// manifests throw and are logged, existing notices are not bounced, and the original files
		/// are always deleted in finally. serverHeloDomainName only fills the rejection text.
		/// </summary>
		private void BounceWholeOutgoingMessage(OrillaVesselServerConfigurationTenant tenant, OrillaVesselServerConfigurationTenantMailbox senderMailbox, MessageFileManifest messageFileManifest, string messageManifestFilePath, MimeMessage outboundMessage, string messageFilePath, string serverHeloDomainName, List<string> errorMessages, IServiceLogger logger)
		{
			try
			{
				if (messageFileManifest.Inbound)
				{
					throw new InvalidOperationException();
				}
				if (outboundMessage == null)
				{
					outboundMessage = MimeMessage.Load(messageFilePath);
				}
				if (!messageFileManifest.IsUndeliverableMsg && !(outboundMessage.Subject == "Delivery Status Notification (Failure)"))
				{
					MimeMessage mimeMessage = new MimeMessage();
					string domainName = messageFileManifest.MailboxAddress.GetDomainNameFromEmailAddress();
					mimeMessage.From.Add(new MailboxAddress("Mail Delivery Subsystem", $"mailer-daemon@{domainName}"));
					// Inbound was checked to be false above, so the notice always goes to the
					// manifest's sender name and address.
					mimeMessage.To.Add(messageFileManifest.Inbound ? MailboxAddress.Parse(messageFileManifest.Recipients[0]) : new MailboxAddress(messageFileManifest.SenderName, messageFileManifest.SenderAddress));
					mimeMessage.Subject = "Delivery Status Notification (Failure)";
					BodyBuilder bodyBuilder = new BodyBuilder();
					bodyBuilder.TextBody = string.Format("Delivery to the following recipient{0} failed permanently:\r\n\r\n    {1}\r\n\r\nTechnical details of permanent failure:\r\nPort-IT Orilla Mail - tried to deliver your message, but it was rejected by the server for the recipient domain {2} by {3}.\r\n\r\nThe error that the other server returned was:\r\n{4}\r\n\r\n----- Original message -----\r\n\r\n{5}\r\n", new object[]
					{
						(messageFileManifest.Recipients.Length > 1) ? "s" : "",
						string.Join("\r\n\t", messageFileManifest.Recipients),
						messageFileManifest.Recipients[0].GetDomainNameFromEmailAddress(),
						serverHeloDomainName,
						string.Join("\r\n", errorMessages),
						File.ReadAllText(messageFilePath, Encoding.UTF8)
					});
					bodyBuilder.HtmlBody = string.Format("Delivery to the following recipient{0} failed permanently:<br/>\r\n<br/>\r\n&nbsp;&nbsp;&nbsp;&nbsp;{1}<br/>\r\n<br/>\r\nTechnical details of permanent failure:<br/>\r\nPort-IT Orilla Mail - tried to deliver your message, but it was rejected by the server for the recipient domain {2} by {3}.<br/>\r\n<br/>\r\nThe error that the other server returned was:<br/>\r\n{4}<br/>\r\n<br/>\r\n----- Original message -----<br/>\r\n<br/>\r\n<p style=\"white-space:pre-wrap\">\r\n{5}\r\n</p>\r\n", new object[]
					{
						(messageFileManifest.Recipients.Length > 1) ? "s" : "",
						string.Join("<br/>\r\n&nbsp;&nbsp;&nbsp;&nbsp;", messageFileManifest.Recipients.Select(r => HtmlEncode(r))),
						HtmlEncode(messageFileManifest.Recipients[0].GetDomainNameFromEmailAddress()),
						HtmlEncode(serverHeloDomainName),
						string.Join("<br/>\r\n", errorMessages.Select(m => HtmlEncode(m))),
						HtmlEncode(File.ReadAllText(messageFilePath, Encoding.UTF8))
					});
					mimeMessage.Body = bodyBuilder.ToMessageBody();
					MessageFileManifest undeliverableManifest = messageFileManifest.Clone();
					undeliverableManifest.FailureCount = 0;
					undeliverableManifest.Created = DateTime.UtcNow.Ticks;
					undeliverableManifest.NextRetry = undeliverableManifest.Created;
					// Flipping Inbound marks the notice as inbound, matching its place in the
					// inbox.
					undeliverableManifest.Inbound = !messageFileManifest.Inbound;
					undeliverableManifest.IsUndeliverableMsg = true;
					undeliverableManifest.SenderAddress = ((MailboxAddress)mimeMessage.From[0]).Address;
					undeliverableManifest.SenderName = mimeMessage.From[0].Name;
					undeliverableManifest.Recipients = new string[]
					{
						((MailboxAddress)mimeMessage.To[0]).Address
					};
					undeliverableManifest.Subject = mimeMessage.Subject;
					string messageInstanceId = OrillaEmailHelpers.CreateNewMessageInstanceId();
					string path = Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantInboxFolder(tenant.TenantUid, senderMailbox.MailboxUid), $"{messageInstanceId}.content.msg");
					string manifestPath = $"{path}.manifest.json";
					FileSystemHelpers.ForciblyPrepareTargetFilePath(path);
					// Only the manifest raises a watcher event here, after the content file is
					// already written.
					mimeMessage.WriteTo(path);
					SerializationHelpers.ToJsonFile(undeliverableManifest, manifestPath, true);
                    OrillaEventHubBase.FileSystem.TriggerEvent(null, manifestPath);

					_imapEventHub?.FileCreated(manifestPath);

					SecurityLogger.LogMessageActivity($"New outbound undeliverable message found\r\nReason   :{TrimMsg(bodyBuilder.TextBody)}", undeliverableManifest);
					SecurityLogger.LogMessageActivity($"New undeliverable message placed in users inbox\r\nReason   :{TrimMsg(bodyBuilder.TextBody)}", undeliverableManifest);
					return;
				}
			}
			catch (Exception e)
			{
				logger.LogException(e, @"MailProcessinghandler could not bounce message");
			}
			finally
			{
				FileSystemHelpers.ForciblyDeleteFile(messageManifestFilePath);
				FileSystemHelpers.ForciblyDeleteFile(messageFilePath);
			}
		}

		private static string HtmlEncode(string text)
		{
			return System.Net.WebUtility.HtmlEncode(text);
		}

		/// <summary>
		/// Caps logged text at 1000 characters: a 1500-character body becomes its first 1000
		/// characters plus a trimmed marker, while 1000 or fewer pass unchanged.
		/// </summary>
		private static string TrimMsg(string p)
		{
			if (p.Length > 1000)
			{
				return p.Substring(0, 1000) + "\r\n[Trimmed]";
			}
			return p;
		}
    }
}
