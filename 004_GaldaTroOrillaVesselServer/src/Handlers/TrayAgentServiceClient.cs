/*
 * Calls the tray agent contract over a local named pipe: each method opens an
 * OperationContextScope on the client's channel, forwards the call unchanged and returns the
 * reply. The endpoint address matches the one TrayAgentServiceHandler builds from its base address
 * and relative endpoint name, so calls only succeed while that host is open. Dispose tears the
 * channel down so that a using block still works after a failed call.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using GaldaTro.Orilla.Common.Enums;
using GaldaTro.Orilla.Common.Models.Statistics;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    /// <summary>
    /// Derives from ClientBase for channel handling and also implements ITrayAgentService itself,
    /// so an instance can be used wherever the contract is expected.
    /// </summary>
    public class TrayAgentServiceClient : ClientBase<ITrayAgentService>, ITrayAgentService, IDisposable
    {
        /// <summary>
        /// Builds the endpoint in code from the contract description rather than from
        /// configuration. MaxReceivedMessageSize is raised to int.MaxValue so that large replies,
        /// such as the file transfer collections, are not rejected by the binding's default
        /// 65536-byte limit.
        /// </summary>
        public TrayAgentServiceClient()
            : base(new System.ServiceModel.Description.ServiceEndpoint(
                System.ServiceModel.Description.ContractDescription.GetContract(typeof(ITrayAgentService)),
                new NetNamedPipeBinding() { MaxReceivedMessageSize = int.MaxValue }, 
                new EndpointAddress("net.pipe://localhost/OrillaVesselServer/TrayAgentService")))
        {
        }

        public string Ping()
        {
            // The scope makes this channel's operation context current for the call and is
            // disposed as soon as the reply returns; every method here follows the same pattern.
            using (new OperationContextScope(InnerChannel))
            {
                return this.Channel.Ping();
            }
        }

        public VesselServerStatus GetServerStatus()
        {
            using (new OperationContextScope(InnerChannel))
            {
                return this.Channel.GetServerStatus();
            }
        }

        public VesselServerBackgroundStatus GetServerBackgroundStatus()
        {
            using (new OperationContextScope(InnerChannel))
            {
                return this.Channel.GetServerBackgroundStatus();
            }
        }

        public void Connect()
        {
            using (new OperationContextScope(InnerChannel))
                this.Channel.Connect();
        }

        public void Disconnect()
        {
            using (new OperationContextScope(InnerChannel))
                this.Channel.Disconnect();
        }

        public Tuple<ICollection<FileTransfer>, ICollection<FileTransfer>> GetFileTransfers()
        {
            using (new OperationContextScope(InnerChannel))
            {
                return this.Channel.GetFileTransfers();
            }
        }

        public MailboxStatistics GetMailboxStatistics()
        {
            using (new OperationContextScope(InnerChannel))
            {
                return this.Channel.GetMailboxStatistics();
            }
        }

        public QueueStatistics GetQueueStatistics()
        {
            using (new OperationContextScope(InnerChannel))
            {
                return this.Channel.GetQueueStatistics();
            }
        }

        public Settings GetSettings()
        {
            using (new OperationContextScope(InnerChannel))
                return this.Channel.GetSettings();
        }

        public void UpdateSettings(Settings settings)
        {
            using (new OperationContextScope(InnerChannel))
                this.Channel.UpdateSettings(settings);
        }

        public void ClearMessages()
        {
            using (new OperationContextScope(InnerChannel))
                this.Channel.ClearMessages();
        }

        public void SetBackupMode(bool activate)
        {
            using (new OperationContextScope(InnerChannel))
                this.Channel.SetBackupMode(activate);
        }

        public List<TaskRunLogItem> GetImportExportLogItems(long tenantUid, TaskType taskType, string taskId)
        {
            using (new OperationContextScope(InnerChannel))
                return this.Channel.GetImportExportLogItems(tenantUid, taskType, taskId);
        }

        /// <summary>
        /// Dispose closes the channel, or aborts it if it is faulted or cannot close cleanly.
        /// </summary>
        public void Dispose()
        {
            // Close throws on a faulted channel, so the channel is aborted directly instead.
            if (State == CommunicationState.Faulted)
            {
                Abort();
                return;
            }
            // Close can still fail on a broken pipe or an unresponsive peer. Those two exception
            // types fall back to Abort, so Dispose does not throw out of a using block.
            try { Close(); }
            catch (CommunicationException) { Abort(); }
            catch (TimeoutException) { Abort(); }
        }
    }
}
