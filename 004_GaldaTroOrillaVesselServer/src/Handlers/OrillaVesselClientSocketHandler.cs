/*
 * Handles the vessel side of a per-tenant connection to the shore server and mirrors its lifecycle
 * into the VesselServerStatus singleton. SetupHandlers wires private handlers to base-class
 * events. A successful authentication starts a new FileTransferSession and queues mailbox-info
 * requests. Disconnect and completion clean the tenant's in-queue folder and may refresh mailboxes
 * from a backup folder. Base-class file-transfer hooks forward to FileTransferSession.Current, and
 * the progress hook is also where a pending disconnect request ends the session.
 * MailProcessingHandler out-queue events, filtered to this tenant, force the connection out of
 * idle.
 */
using AsyncSocketHandlerLib.Arguments;
using AsyncSocketHandlerLib.Enums;
using AsyncSocketHandlerLib.Exceptions;
using FrameworkClasses;
using FrameworkClasses.Configuration;
using FrameworkClasses.Events;
using FrameworkClasses.MemoryManagement;
using Ninject;
using GaldaTro.Orilla.Common;
using GaldaTro.Orilla.Common.Events;
using GaldaTro.Orilla.Common.Handlers;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.Messages;
using GaldaTro.Orilla.Common.Models.Protocols;
using GaldaTro.Orilla.Vessel.Server.EventArgs;
using GaldaTro.Orilla.Vessel.Server.Imap.MailboxHelper;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using IServiceLogger = AsyncSocketHandlerLib.Logging.IServiceLogger;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    /// <summary>
    /// Every tenant check below compares against the base-class Tenant by reference, so one handler
    /// instance serves exactly one tenant configuration object.
    /// </summary>
    public class OrillaVesselClientSocketHandler : OrillaClientSocketHandler
    {
        /// <summary>
        /// Set by property injection; in this class it is used only by CheckForRestart, so it must
        /// be set before a disconnect or completion reaches that path.
        /// </summary>
        [Inject]
        public IMailboxHelper MailboxHelper { get; set; }

        /// <summary>
        /// Passes every argument straight to the base; the tenant parameter is narrowed to the
        /// vessel server configuration type.
        /// </summary>
        [Inject]
        public OrillaVesselClientSocketHandler(
            IKernel kernel,
            IMemoryManagerConfiguration memoryConfiguration,
            IServiceMemoryManager memoryManager,
            string serviceName,
            IServiceLogger logger,
            OrillaVesselServerConfigurationTenant tenant,
            object pool = null)
            : base(kernel, memoryConfiguration, memoryManager, serviceName, logger, tenant, pool)
        {
        }

        /// <summary>
        /// The base wiring is set up first, then the vessel-specific handlers are attached on top
        /// of it with +=.
        /// </summary>
        protected override void SetupHandlers()
        {
            base.SetupHandlers();

            OnCompleted += OnOnCompleted;
            OnMultiplexedInfoAuthenticationResult += OnOnMultiplexedInfoAuthenticationResult;
            OnHandleConnect += OnOnHandleConnect;
            OnHandleDisconnect += OnOnHandleDisconnect;
            OnHandleException += OnOnHandleException;

            // Both ping directions share one check, so the expired-task scan is attempted on every
            // ping in either direction, subject to the idle test inside it.
            OnMultiplexedIncomingPing += CheckForExpiredTenantSynchronizedEventTasks;
            OnMultiplexedOutgoingPing += CheckForExpiredTenantSynchronizedEventTasks;
        }

        /// <summary>
        /// On success the connection is marked live and mailbox requests are queued. On failure
        /// only the timestamp and failure flag are recorded. Four result codes get a user-facing
        /// error; any other code falls to the default case and adds no message.
        /// </summary>
        private void OnOnMultiplexedInfoAuthenticationResult(object sender, AuthenticationResultEventArgs e)
        {
            if (e.Result == AuthenticationResult.Succeeded)
            {
                // A fresh session is started for the new connection; every transfer hook further
                // down goes through FileTransferSession.Current.
                FileTransferSession.StartNew();

                VesselServerStatus.Instance.LastShoreServerConnection = DateTime.UtcNow;
                VesselServerStatus.Instance.WasLastShoreServerConnectionSuccessful = true;
                // This is the only place in this class that sets ConnectedToShoreServer to true,
                // which is what OnOnCompleted later uses to tell a closed session from a failed
                // attempt.
                VesselServerStatus.Instance.ConnectedToShoreServer = true;

                // Both the status flag and the shared request flag are cleared, so a connect
                // request is not acted on again once a session exists.
                VesselServerStatus.Instance.PendingConnectRequest = false;
                ConnectionRequests.ConnectRequested = false;

                VesselServerStatus.Instance.AddMessage(MessageLevel.Information, "ShoreServer", "A connection with Shore Server was successfully established.", null);

                // Runs after the status is updated, queuing one request per qualifying mailbox of
                // this tenant.
                EnqueueRequestMailboxInfoMessages();
            }
            else
            {
                VesselServerStatus.Instance.LastShoreServerConnection = DateTime.UtcNow;
                VesselServerStatus.Instance.WasLastShoreServerConnectionSuccessful = false;

                switch (e.Result)
                {
                    case AuthenticationResult.BadCredentials:
                        VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "ShoreServer", "The authentication with Shore Server failed. Please check your user name and password.", null);
                        break;
                    case AuthenticationResult.AccountDisabled:
                        VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "ShoreServer", "The authentication with Shore Server failed, because your account is disabled. Please contact GaldaTro for more information.", null);
                        break;
                    case AuthenticationResult.ServiceDisabled:
                        VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "ShoreServer", "The authentication with Shore Server failed, because the server is disabled. Please try again later.", null);
                        break;
                    case AuthenticationResult.AddressDenied:
                        VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "ShoreServer", "The authentication with Shore Server failed, because this machine is not allowed to connect.", null);
                        break;
                    default:
                        break;
                }
            }
        }

        private void EnqueueRequestMailboxInfoMessages()
        {
            foreach (var mailbox in Tenant.Mailboxes)
            {
                // Only enabled crew mailboxes are requested. For example, a tenant with three
                // mailboxes, one disabled and one not a crew mailbox, queues a single message.
                if (mailbox.Enabled == false || mailbox.CrewMailbox == false) continue;

                // Whatever TryGetMessageInfoLastUpdated returns for this tenant and mailbox is
                // sent unchanged as ModifiedSince.
                var modifiedSince = MailboxManifests.Instance.TryGetMessageInfoLastUpdated(Tenant.TenantUid, mailbox.MailboxUid);

                var payload = new RequestMailboxInfoPayload()
                {
                    TenantUid = Tenant.TenantUid,
                    MailboxUid = mailbox.MailboxUid,
                    ModifiedSince = modifiedSince,
                };

                var message = new Message()
                {
                    Name = MessageNames.RequestMailboxInfo,
                    Payload = payload,
                };

                VesselServerMessageOutQueue.Instance.EnqueueMessage(Tenant, message);
            }
        }

        /// <summary>
        /// Branches on ConnectedToShoreServer. True means an authenticated session has ended. False
        /// means authentication never succeeded, so the attempt is reported as a failed connection.
        /// </summary>
        private void OnOnCompleted(object sender, System.EventArgs e)
        {
            if (VesselServerStatus.Instance.ConnectedToShoreServer == true)
            {
                // We are disconnected by the server
                FileTransferSession.Current.Stop();

                // Cleared before cleanup so the status reflects the closed connection even if
                // later steps are slow.
                VesselServerStatus.Instance.ConnectedToShoreServer = false;

                VesselServerStatus.Instance.PendingConnectRequest = false;
                VesselServerStatus.Instance.PendingDisconnectRequest = false;
                ConnectionRequests.DisconnectRequested = false;

                // Remove abandoned files (see for example unit tests)
                CleanupInqueue();
                // Runs after CleanupInqueue, so the in-queue folder is tidied before any mailbox
                // refresh from backup.
                CheckForRestart();

                VesselServerStatus.Instance.AddMessage(MessageLevel.Information, "ShoreServer", "The connection with Shore Server was closed.", null);
            }
            else
            {
                // The failed-attempt branch also stamps LastShoreServerConnection, so that value
                // records the latest attempt, not only the latest success.
                VesselServerStatus.Instance.LastShoreServerConnection = DateTime.UtcNow;
                VesselServerStatus.Instance.WasLastShoreServerConnectionSuccessful = false;
                VesselServerStatus.Instance.PendingConnectRequest = false;
                VesselServerStatus.Instance.PendingDisconnectRequest = false;

                // We were never connected, so the connection attempt failed.
                VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "ShoreServer", "The connection with Shore Server could not be established.", null);

                // The failure also goes to the service log, not just to the status messages.
                Logger.LogThreadInfoMessage("ShoreServerConnection | The connection with Shore Server could not be established.");
            }
        }

        /// <summary>
        /// Filters out exceptions expected from aborted or forcibly closed connections. Everything
        /// else becomes one status error whose details join the outer and inner messages, for
        /// example "Read failed - Connection reset".
        /// </summary>
        private void OnOnHandleException(object sender, OnHandleExceptionEventArgs e)
        {
            // Aborted connections can cause ObjectDisposedExceptions
            if (e.Exception is ObjectDisposedException)
            {
                return;
            }

            // Forcibly disconnected connections can cause ObjectDisposedExceptions
            if (e.Exception.InnerException is ObjectDisposedException)
            {
                return;
            }

            // When the connection is aborted by the Shore Server, we get an AggregateException with an InnerException called InternalException
            var exceptionTypeName = e.Exception.InnerException?.GetType().FullName;
            if (exceptionTypeName != null)
            {
                // Matched by name suffix only, so any inner exception type whose full name ends in
                // InternalException is suppressed, whatever its namespace.
                if (exceptionTypeName.EndsWith("InternalException"))
                {
                    return;
                }
            }

            string additionalDetails = e.Exception.Message;
            if (e.Exception.InnerException != null)
            {
                additionalDetails += $" - {e.Exception.InnerException.Message}";
            }

            VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "ShoreServer", "An error occurred while communicating with Shore Server.", additionalDetails);
        }

        private void OnOnHandleConnect(object sender, HandleSocketBEventArgs e)
        {
        }

        /// <summary>
        /// The ConnectedToShoreServer flag is left for OnCompleted, which fires after this handler
        /// and clears it in its closed-session branch.
        /// </summary>
        private void OnOnHandleDisconnect(object sender, HandleSocketEventArgs e)
        {
            // THIS IS WHERE WE GET OUR DISCONNECTION MESSAGE FROM SHORE SERVER
            VesselServerStatus.Instance.PendingDisconnectRequest = false;
            // The same cleanup and restart check also run in OnOnCompleted's connected branch, so
            // both must tolerate being repeated for one connection.
            ConnectionRequests.DisconnectRequested = false;

            // Remove abandoned files (see for example unit tests)
            CleanupInqueue();
            CheckForRestart();

            VesselServerStatus.Instance.AddMessage(MessageLevel.Information, "ShoreServer", "The connection with Shore Server was disconnected.", null);
        }

        /// <summary>
        /// Wait blocks the thread raising the disconnect or completion event until the mailbox
        /// refresh finishes.
        /// </summary>
        private void CheckForRestart()
        {
            // After a disconnect, check if a backup folder is available with content for this tenant and process it
            if (BackupAvailable())
            {
                MailboxHelper.RefreshMailboxes(null).Wait();
            }
        }

        /// <summary>
        /// True only if the tenant backup folder exists and holds at least one file directly in it;
        /// Directory.GetFiles without a search option is non-recursive, so files only in subfolders
        /// do not count.
        /// </summary>
        private bool BackupAvailable()
        {
            var backupFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantBackupFolder(Tenant.TenantUid);
            if (!Directory.Exists(backupFolder))
            {
                return false;
            }

            var files = Directory.GetFiles(backupFolder);
            if (files.Any())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The processed-message cache is saved before cleanup so CleanupFolder works from the
        /// current processed state. Any exception is swallowed, so a failed save skips cleanup
        /// without reporting anything.
        /// </summary>
        private void CleanupInqueue()
        {
            try
            {
                // Make sure the message processor is up-to-date
                VesselServerStatus.Instance.processedMessageFileCache.Save();

                var inQueueFolderPath = OrillaFileSystemHelpers.GetOrillaVesselTenantInQueueFolder(Tenant.TenantUid);

                VesselServerStatus.Instance.processedMessageFileCache.CleanupFolder(inQueueFolderPath);
            }
            catch (Exception)
            {
                // just ignore catch
            }
        }

        /// <summary>
        /// The scan runs only if each of the first four ChannelData entries is idle in both
        /// directions. For example, if channel 2's outgoing state is busy, the method returns and
        /// waits for a later ping.
        /// </summary>
        private void CheckForExpiredTenantSynchronizedEventTasks(object sender, System.EventArgs e)
        {
            // We cannot check if a file transfer is still in progress, because we cannot wait for the Dispatcher thread.
            // Checking if the connection is idle is a good alternative.
            for (int i = 0; i < 4; i++)
            {
                var channelData5 = ChannelData[i];
                if (channelData5.IncomingState != MpxSocketHandlerChannelState.Idle || channelData5.OutgoingState != MpxSocketHandlerChannelState.Idle)
                {
                    return;
                }
            }

            MailProcessingHandler.CheckForExpiredTenantSynchronizedEventTasks(Logger, Tenant);
        }

        /// <summary>
        /// Forwards the destination path to the shared file-system event hub, with this handler as
        /// the sender.
        /// </summary>
        protected override void TriggerFileSystemEvent(string destinationFilePath)
        {
            OrillaEventHubBase.FileSystem.TriggerEvent(this, destinationFilePath);
        }

        protected override void DisableWatcher()
        {
            MailProcessingHandler.OnTenantNormalOutQueueFileAvailable -= MailProcessingHandler_OnTenantNormalOutQueueFileAvailable;
            MailProcessingHandler.OnTenantPriorityOutQueueFileAvailable -= MailProcessingHandler_OnTenantPriorityOutQueueFileAvailable;
        }

        protected override void EnableWatcher()
        {
            // Unsubscribing first means repeated EnableWatcher calls leave one subscription per
            // event. Removing a handler that was never added is a no-op for C# events.
            DisableWatcher();

            MailProcessingHandler.OnTenantNormalOutQueueFileAvailable += MailProcessingHandler_OnTenantNormalOutQueueFileAvailable;
            MailProcessingHandler.OnTenantPriorityOutQueueFileAvailable += MailProcessingHandler_OnTenantPriorityOutQueueFileAvailable;
        }

        /// <summary>
        /// ReferenceEquals requires the very same tenant object, not merely an equal configuration,
        /// so events for other tenants are ignored.
        /// </summary>
        private void MailProcessingHandler_OnTenantPriorityOutQueueFileAvailable(object sender, OrillaVesselFileAvailableEventArgs e)
        {
            // Validate the event is for us
            if (!ReferenceEquals(e.Tenant, Tenant))
            {
                return;
            }

            // A file is probably available, reset idle time and close the connection if we are idle.
            OutgoingFileTransfersUpdated.Remove("priority");
            // The priority queue passes true to ForceUnIdle; the normal queue below passes false
            // after removing its "normal" entry.
            ForceUnIdle(true);
        }

        private void MailProcessingHandler_OnTenantNormalOutQueueFileAvailable(object sender, OrillaVesselFileAvailableEventArgs e)
        {
            // Validate the event is for us
            if (!ReferenceEquals(e.Tenant, Tenant))
            {
                return;
            }

            // A file is probably available, reset idle time and close the connection if we are idle.
            OutgoingFileTransfersUpdated.Remove("normal");
            ForceUnIdle(false);
        }

        [Conditional("DEBUG")]
        private void DebugDelay(MpxChannelData channelData)
        {
        }

        /// <summary>
        /// Delegates to the current session, so it reflects whatever session the last successful
        /// authentication started.
        /// </summary>
        protected override bool HasActiveFileTransfers => FileTransferSession.Current.HasActiveFileTransfers;

        protected override void UpdateFileTransfers(bool incoming, IDictionary<string, long> catalog)
        {
            FileTransferSession.Current.UpdateFileTransfers(incoming, catalog);
        }

        protected override void OnFileTransferStarted(MpxChannelData channelData, bool incoming, long position, long size)
        {
            FileTransferSession.Current.NotifyFileTransferStarted(channelData, incoming, position, size);
        }

        protected override void OnFileTransferEnded(MpxChannelData channelData, bool incoming)
        {
            FileTransferSession.Current.NotifyFileTransferEnded(channelData, incoming);
        }

        protected override void OnFileTransferAborted(MpxChannelData channelData, bool incoming)
        {
            FileTransferSession.Current.NotifyFileTransferAborted(channelData, incoming);
        }

        /// <summary>
        /// Progress is applied to the session first, then a pending disconnect request is checked,
        /// since progress fires often during every transfer.
        /// </summary>
        protected override void OnFileTransferProgress(MpxChannelData channelData, bool incoming, long increment)
        {
            // Update the global tenant progress
            var session = FileTransferSession.Current;
            session.NotifyFileTransferProgress(channelData, incoming, increment);

            var fileTransfer = session.GetFileTransfer(channelData, incoming);
            // Debug.WriteLine is compiled only in DEBUG builds, so the string formatting is
            // skipped elsewhere while the GetFileTransfer lookup above still runs. The p format
            // prints the percentage, for example 0.25 as about 25 %, depending on culture.
            Debug.WriteLine($"{(incoming ? "INCOMING" : "OUTGOING")} Incrementing progress value with {increment} to {fileTransfer.BytesTransferred} ({fileTransfer.ProgressPercentage:p}).");

            // This is where we check if we should disconnect, because we check progress frequently during all file transfers
            if (ConnectionRequests.DisconnectRequested)
            {
                // The flag is reset before EndSession, so later progress callbacks do not try to
                // end the session again.
                ConnectionRequests.DisconnectRequested = false;

                AddMessage(channelData, MessageLevel.Information, "ShoreServer", "A disconnect was requested. The connection with Shore Server will now be closed.");
                EndSession(channelData, MpxSocketDisconnectReason.ServerRequest);
            }
        }

        /// <summary>
        /// Lets the base class read the same shared request flag that the progress hook checks.
        /// </summary>
        protected override bool DisconnectRequested => ConnectionRequests.DisconnectRequested;

        protected override void DebugAddMessage(MpxChannelData channelData, string category, string message, string additionalDetails = null)
        {
            var channelInfo = channelData.GetChannelInfo();

            // MessageLevel.Debug is used for debug messages. The channel info is put before the text
            // without a separator.
            VesselServerStatus.Instance.AddMessage(MessageLevel.Debug, category, $"{channelInfo}{message}", additionalDetails);
        }

        protected override void AddMessage(MpxChannelData channelData, MessageLevel level, string category, string message, string additionalDetails = null)
        {
            // The channel number is irrelevant, so we just dropped it
            VesselServerStatus.Instance.AddMessage(level, category, message, additionalDetails);
        }
    }
}
