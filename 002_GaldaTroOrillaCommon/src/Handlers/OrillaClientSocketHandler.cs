using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using AsyncSocketHandlerLib.Arguments;
using AsyncSocketHandlerLib.Enums;
using AsyncSocketHandlerLib.Handlers;
using AsyncSocketHandlerLib.Logging;
using FrameworkClasses.Buffers;
using FrameworkClasses.Configuration;
using FrameworkClasses.Helpers;
using FrameworkClasses.MemoryManagement;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.Protocols;
using Ninject;

namespace GaldaTro.Orilla.Common.Handlers
{
    /// <summary>
    /// The vessel end of a session with the shore server. It connects to the tenant's shore server,
    /// authenticates, then exchanges frames (<see cref="MpxFrame"/>) until one side ends the
    /// session: catalogs and files of the out queues (priority on the even channels, normal on the
    /// odd ones; outgoing files wait in the transactions folder while they are sent, incoming files
    /// are moved into the in queue once complete), JSON messages of the message queues, and pings.
    /// When nothing is left to do and <see cref="SocketHandlerBase.KeepAlive"/> is off, it asks the
    /// shore whether it is idle too and ends the session.
    /// </summary>
    public abstract class OrillaClientSocketHandler : SocketHandlerBase
    {
        private const int ChannelCount = 4;
        private const int ChunkSize = 32 * 1024;
        private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan IdleQueryInterval = TimeSpan.FromSeconds(1);

        private readonly IKernel _kernel;
        private HandleSocketBEventArgs _eventArgs;
        private bool _authenticated;
        private bool _ending;
        private bool _idleQueryPending;
        private DateTime _lastSent;
        private DateTime _lastIdleQuery;

        /// <summary>
        /// Initializes a new handler.
        /// </summary>
        protected OrillaClientSocketHandler(IKernel kernel, IMemoryManagerConfiguration memoryConfiguration, IServiceMemoryManager memoryManager, string serviceName, IServiceLogger logger, OrillaVesselServerConfigurationTenant tenant, object pool = null)
            : base(kernel, memoryConfiguration, memoryManager, serviceName, logger, pool)
        {
            this._kernel = kernel;
            this.Tenant = tenant;
            this.ChannelData = this.CreateChannels();
        }

        /// <summary>
        /// Raised when the shore server has answered the authentication.
        /// </summary>
        public event EventHandler<AuthenticationResultEventArgs> OnMultiplexedInfoAuthenticationResult;

        /// <summary>
        /// Raised when a ping came in from the shore server.
        /// </summary>
        public event EventHandler OnMultiplexedIncomingPing;

        /// <summary>
        /// Raised when a ping was sent to the shore server.
        /// </summary>
        public event EventHandler OnMultiplexedOutgoingPing;

        /// <summary>
        /// The tenant whose queues the next session exchanges.
        /// </summary>
        public OrillaVesselServerConfigurationTenant Tenant { get; set; }

        /// <summary>
        /// The lock of the tenant's shore connection, held while the session runs.
        /// </summary>
        public TaskInfo TaskInfo { get; set; }

        /// <summary>
        /// The channels of the session.
        /// </summary>
        protected MpxChannelData[] ChannelData { get; private set; }

        /// <summary>
        /// The out queues ("priority", "normal") whose catalog the shore has been sent; removing a
        /// queue makes the next step send its catalog again.
        /// </summary>
        protected ArrayList OutgoingFileTransfersUpdated { get; } = ArrayList.Synchronized(new ArrayList());

        /// <summary>
        /// Whether files of the session's catalogs are still waiting or being transferred.
        /// </summary>
        protected abstract bool HasActiveFileTransfers { get; }

        /// <summary>
        /// Whether the user asked to end the session.
        /// </summary>
        protected abstract bool DisconnectRequested { get; }

        /// <summary>
        /// Announces a file that arrived in the in queue.
        /// </summary>
        protected abstract void TriggerFileSystemEvent(string destinationFilePath);

        /// <summary>
        /// Stops watching the out queues (the session ended).
        /// </summary>
        protected abstract void DisableWatcher();

        /// <summary>
        /// Starts watching the out queues (the session started).
        /// </summary>
        protected abstract void EnableWatcher();

        /// <summary>
        /// Passes on the catalog of incoming or outgoing files (name and size).
        /// </summary>
        protected abstract void UpdateFileTransfers(bool incoming, IDictionary<string, long> catalog);

        /// <summary>
        /// A transfer started (or resumed at <paramref name="position"/>).
        /// </summary>
        protected abstract void OnFileTransferStarted(MpxChannelData channelData, bool incoming, long position, long size);

        /// <summary>
        /// A transfer completed.
        /// </summary>
        protected abstract void OnFileTransferEnded(MpxChannelData channelData, bool incoming);

        /// <summary>
        /// A transfer failed.
        /// </summary>
        protected abstract void OnFileTransferAborted(MpxChannelData channelData, bool incoming);

        /// <summary>
        /// A block of a transfer was sent or received.
        /// </summary>
        protected abstract void OnFileTransferProgress(MpxChannelData channelData, bool incoming, long increment);

        /// <summary>
        /// Adds a debug status message.
        /// </summary>
        protected abstract void DebugAddMessage(MpxChannelData channelData, string category, string message, string additionalDetails = null);

        /// <summary>
        /// Adds a status message.
        /// </summary>
        protected abstract void AddMessage(MpxChannelData channelData, MessageLevel level, string category, string message, string additionalDetails = null);

        /// <summary>
        /// Makes the channels of one kind (priority or normal) look for outgoing files at once.
        /// </summary>
        protected void ForceUnIdle(bool priority)
        {
            foreach (var channelData in this.ChannelData.Where(c => (c.ChannelName == OutQueue.Priority) == priority))
            {
                channelData.ForceUnIdle();
            }
        }

        /// <summary>
        /// Tells the shore server the session ends and closes the connection once that is sent.
        /// </summary>
        protected void EndSession(MpxChannelData channelData, MpxSocketDisconnectReason reason)
        {
            VesselLogger.Log(channelData, $"Ending the session ({reason}).");
            this.Send(MpxFrame.CreateByte(MpxFrameType.End, channelData.Channel, (byte)reason));
            this._ending = true;
        }

        /// <inheritdoc />
        protected override void SetupHandlers()
        {
            this.OnHandleInitialize += this.OrillaClient_OnHandleInitialize;
            this.OnHandlePoll += (sender, e) => this.Continue(e);
            this.OnHandleReceive += this.OrillaClient_OnHandleReceive;
            this.OnHandleSend += this.OrillaClient_OnHandleSend;
            this.OnHandleReset += this.OrillaClient_OnHandleReset;
        }

        /// <summary>
        /// The tenant's shore server; KeepAlive follows its KeepConnectionAlive setting.
        /// </summary>
        protected override EndPoint GetRemoteEndPoint()
        {
            var shoreServer = this.Tenant.ServerSettings.ShoreServer;
            this.KeepAlive = shoreServer.KeepConnectionAlive;
            return new DnsEndPoint(shoreServer.Address, (int)shoreServer.Port);
        }

        private void OrillaClient_OnHandleInitialize(object sender, HandleSocketBEventArgs e)
        {
            this._eventArgs = e;
            this.SetCurrentStageTimeoutSeconds(600);
            this.SetPollIntervalMs(100);
            this.SetActivityTimestamp();
            this.Send(new MpxFrame(MpxFrameType.Authenticate, 0, this.Tenant.GetSha256HashCodeBytesAndMachineInformation(this.LocalEndPoint)));
            e.NextAction = NextRequestedHandlerAction.Send;
        }

        private void OrillaClient_OnHandleReceive(object sender, HandleSocketBEventArgs e)
        {
            this.SetActivityTimestamp();
            while (!this._ending && TryTakeFrame(e.RxBuffer, out var frame))
            {
                this.HandleFrame(frame);
            }
            this.Continue(e);
        }

        private void OrillaClient_OnHandleSend(object sender, HandleSocketBEventArgs e)
        {
            this.SetActivityTimestamp();
            this._lastSent = DateTime.UtcNow;
            this.Continue(e);
        }

        private void OrillaClient_OnHandleReset(object sender, System.EventArgs e)
        {
            this.DisableWatcher();
            foreach (var channelData in this.ChannelData)
            {
                // A file that was being sent goes back to its out queue; the shore keeps the part
                // it has, so the next session resumes it.
                var outgoingFileName = channelData.OutgoingFileName;
                channelData.Dispose();
                if (!string.IsNullOrEmpty(outgoingFileName) && File.Exists(outgoingFileName))
                {
                    FileSystemHelpers.ForciblyMoveFile(outgoingFileName, Path.Combine(this.GetOutQueueFolder(channelData), Path.GetFileName(outgoingFileName)));
                }
            }
            this.ChannelData = this.CreateChannels();
            this.OutgoingFileTransfersUpdated.Clear();
            this._authenticated = false;
            this._ending = false;
            this._idleQueryPending = false;
        }

        /// <summary>
        /// Chooses the next step: send what is queued, end, receive what came in, or do the next
        /// piece of work.
        /// </summary>
        private void Continue(HandleSocketBEventArgs e)
        {
            if (e.TxBuffer.Count == 0 && !this._ending)
            {
                if (this.DataAvailable)
                {
                    e.Count = 0;
                    e.NextAction = NextRequestedHandlerAction.Receive;
                    return;
                }
                if (this._authenticated)
                {
                    this.Pump();
                }
            }
            e.NextAction = e.TxBuffer.Count > 0 ? NextRequestedHandlerAction.Send : this._ending ? NextRequestedHandlerAction.Disconnect : NextRequestedHandlerAction.Poll;
        }

        private void Pump()
        {
            if (this.DisconnectRequested)
            {
                this.AddMessage(this.ChannelData[0], MessageLevel.Information, "ShoreServer", "A disconnect was requested. The connection with Shore Server will now be closed.");
                this.EndSession(this.ChannelData[0], MpxSocketDisconnectReason.ServerRequest);
                return;
            }

            this.SendCatalogs();

            while (VesselServerMessageOutQueue.Instance.TryDequeueMessage(this.Tenant, out var message))
            {
                message.SentAt = DateTime.UtcNow;
                this.Send(MpxFrame.CreateMessage(message));
            }

            foreach (var channelData in this.ChannelData)
            {
                if (channelData.OutgoingState != MpxSocketHandlerChannelState.Idle)
                {
                    this.SendNextBlock(channelData);
                }
                else if (channelData.ChannelIsReadyForOutgoingTransmission && this.StartOutgoingFile(channelData))
                {
                    channelData.SetOutgoingActivityState(true);
                }
            }

            if (this._eventArgs.TxBuffer.Count > 0)
            {
                return;
            }

            var now = DateTime.UtcNow;
            if (!this.KeepAlive && !this._idleQueryPending && now - this._lastIdleQuery > IdleQueryInterval && this.IsIdle())
            {
                this._idleQueryPending = true;
                this._lastIdleQuery = now;
                this.Send(new MpxFrame(MpxFrameType.IdleQuery, 0));
            }
            else if (now - this._lastSent > PingInterval)
            {
                this.Send(new MpxFrame(MpxFrameType.Ping, 0));
                this.OnMultiplexedOutgoingPing?.Invoke(this, System.EventArgs.Empty);
            }
        }

        /// <summary>
        /// True when no transfer runs or waits and no file waits in the out queues.
        /// </summary>
        private bool IsIdle()
        {
            return this.ChannelData.All(c => c.IncomingState == MpxSocketHandlerChannelState.Idle && c.OutgoingState == MpxSocketHandlerChannelState.Idle)
                && !this.HasActiveFileTransfers
                && this.ChannelData.Take(2).All(c => !Directory.Exists(this.GetOutQueueFolder(c)) || !Directory.EnumerateFiles(this.GetOutQueueFolder(c)).Any());
        }

        private void HandleFrame(MpxFrame frame)
        {
            if (frame.Channel >= ChannelCount)
            {
                throw new InvalidDataException($"Frame {frame.Type} for unknown channel {frame.Channel}.");
            }
            var channelData = this.ChannelData[frame.Channel];
            switch (frame.Type)
            {
                case MpxFrameType.AuthenticationResult:
                    this.OnAuthenticationResult(frame);
                    break;
                case MpxFrameType.Catalog:
                    this.UpdateFileTransfers(true, frame.ReadCatalog());
                    break;
                case MpxFrameType.FileStart:
                    this.StartIncomingFile(channelData, frame.ReadFileName(), frame.ReadInt64());
                    break;
                case MpxFrameType.FileData:
                    this.ReceiveBlock(channelData, frame.Payload);
                    break;
                case MpxFrameType.FileEnd:
                    this.EndIncomingFile(channelData, frame.ReadCrc32());
                    break;
                case MpxFrameType.FileResume:
                    this.ResumeOutgoingFile(channelData, frame.ReadInt64());
                    break;
                case MpxFrameType.FileAck:
                    this.EndOutgoingFile(channelData, frame.ReadByte() == 1);
                    break;
                case MpxFrameType.Message:
                    var message = frame.ReadMessage();
                    message.ReceivedAt = DateTime.UtcNow;
                    VesselServerMessageInQueue.Instance.EnqueueMessage(this.Tenant, message);
                    break;
                case MpxFrameType.Ping:
                    this.OnMultiplexedIncomingPing?.Invoke(this, System.EventArgs.Empty);
                    break;
                case MpxFrameType.Idle:
                    this._idleQueryPending = false;
                    if (frame.ReadByte() == 1 && !this.KeepAlive && this.IsIdle())
                    {
                        this.DebugAddMessage(channelData, "ShoreServer", "Nothing left to transfer, ending the session.");
                        this.EndSession(channelData, MpxSocketDisconnectReason.Idle);
                    }
                    break;
                case MpxFrameType.End:
                    this.AddMessage(channelData, MessageLevel.Information, "ShoreServer", "Shore Server ended the session.");
                    this._ending = true;
                    break;
                default:
                    throw new InvalidDataException($"Unexpected frame {frame.Type}.");
            }
        }

        private void OnAuthenticationResult(MpxFrame frame)
        {
            var result = (AuthenticationResult)frame.ReadByte();
            this._authenticated = result == AuthenticationResult.Succeeded;
            this._ending = !this._authenticated;
            this.OnMultiplexedInfoAuthenticationResult?.Invoke(this, new AuthenticationResultEventArgs(result));
            if (!this._authenticated)
            {
                return;
            }

            // The shore tells when the tenant's configuration changed there.
            if (frame.Payload.Length > 1 && frame.ReadByte(1) == 1)
            {
                this.Tenant.FetchConfigIfNeeded(true);
            }

            var settings = this.Tenant.ServerSettings.Settings;
            if (!string.IsNullOrEmpty(settings.CertAuthorityPkfHash) && settings.CertAuthorityPkfHash != settings.LoadedCertAuthorityPkfHash)
            {
                this.Tenant.DownloadCertificateAuthorityCertificate();
            }

            this.EnableWatcher();
        }

        private void SendCatalogs()
        {
            foreach (var channelData in this.ChannelData.Take(2))
            {
                if (this.OutgoingFileTransfersUpdated.Contains(channelData.ChannelName))
                {
                    continue;
                }
                this.OutgoingFileTransfersUpdated.Add(channelData.ChannelName);
                var folder = new DirectoryInfo(this.GetOutQueueFolder(channelData));
                var catalog = folder.Exists ? folder.GetFiles().ToDictionary(f => f.Name, f => f.Length) : new Dictionary<string, long>();
                this.UpdateFileTransfers(false, catalog);
                this.Send(MpxFrame.CreateCatalog(channelData.Channel, catalog));
            }
        }

        /// <summary>
        /// Takes the next file of the channel's out queue into the transactions folder and offers
        /// it to the shore. A manifest waits until its content file has been sent.
        /// </summary>
        private bool StartOutgoingFile(MpxChannelData channelData)
        {
            var queueFolder = this.GetOutQueueFolder(channelData);
            var transactionsFolder = OrillaFileSystemHelpers.GetOrillaVesselTenantTransactionsFolder(this.Tenant.TenantUid);
            if (!Directory.Exists(queueFolder))
            {
                return false;
            }
            foreach (var path in Directory.GetFiles(queueFolder).OrderBy(p => p, StringComparer.Ordinal))
            {
                var name = Path.GetFileName(path);
                if (name.EndsWith(".manifest.json", StringComparison.OrdinalIgnoreCase))
                {
                    var contentName = name.Substring(0, name.Length - ".manifest.json".Length);
                    if (File.Exists(Path.Combine(queueFolder, contentName)) || File.Exists(Path.Combine(transactionsFolder, contentName)))
                    {
                        continue;
                    }
                }
                var transactionPath = Path.Combine(transactionsFolder, name);
                if (!MpxChannelData.FileReadLocks.TryAdd(transactionPath, true))
                {
                    continue;
                }
                if (!FileSystemHelpers.ForciblyMoveFile(path, transactionPath, false))
                {
                    MpxChannelData.FileReadLocks.TryRemove(transactionPath, out _);
                    continue;
                }
                channelData.OutgoingFileName = transactionPath;
                channelData.OutgoingStreamSize = new FileInfo(transactionPath).Length;
                channelData.OutgoingState = MpxSocketHandlerChannelState.Transferring;
                this.DebugAddMessage(channelData, "ShoreServer", $"Offering {name} ({channelData.OutgoingStreamSize} bytes).");
                this.Send(MpxFrame.CreateFileStart(channelData.Channel, name, channelData.OutgoingStreamSize));
                return true;
            }
            return false;
        }

        private void ResumeOutgoingFile(MpxChannelData channelData, long position)
        {
            if (channelData.OutgoingState == MpxSocketHandlerChannelState.Idle || channelData.OutgoingStream != null || position < 0 || position > channelData.OutgoingStreamSize)
            {
                throw new InvalidDataException($"Unexpected resume of channel {channelData.Channel} at {position}.");
            }
            channelData.OutgoingStream = new FileStream(channelData.OutgoingFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            channelData.OutgoingCrc32 = Crc32.Compute(channelData.OutgoingStream, position);
            this.OnFileTransferStarted(channelData, false, position, channelData.OutgoingStreamSize);
            if (position == channelData.OutgoingStreamSize)
            {
                this.Send(MpxFrame.CreateFileEnd(channelData.Channel, channelData.OutgoingCrc32));
            }
        }

        private void SendNextBlock(MpxChannelData channelData)
        {
            var stream = channelData.OutgoingStream;
            if (stream == null || stream.Position >= channelData.OutgoingStreamSize)
            {
                // Waiting for the shore's resume position or acknowledgement.
                return;
            }
            var block = new byte[Math.Min(ChunkSize, channelData.OutgoingStreamSize - stream.Position)];
            if (stream.Read(block, 0, block.Length) != block.Length)
            {
                throw new IOException($"{channelData.OutgoingFileName} became shorter while it was sent.");
            }
            channelData.OutgoingCrc32 = Crc32.Append(channelData.OutgoingCrc32, block, 0, block.Length);
            this.Send(new MpxFrame(MpxFrameType.FileData, channelData.Channel, block));
            if (stream.Position >= channelData.OutgoingStreamSize)
            {
                this.Send(MpxFrame.CreateFileEnd(channelData.Channel, channelData.OutgoingCrc32));
            }
            this.OnFileTransferProgress(channelData, false, block.Length);
        }

        private void EndOutgoingFile(MpxChannelData channelData, bool stored)
        {
            if (channelData.OutgoingStream == null)
            {
                throw new InvalidDataException($"Unexpected acknowledgement on channel {channelData.Channel}.");
            }
            channelData.OutgoingStream.Close();
            channelData.OutgoingStream = null;
            var path = channelData.OutgoingFileName;
            if (stored)
            {
                FileSystemHelpers.ForciblyDeleteFile(path);
                this.OnFileTransferEnded(channelData, false);
            }
            else
            {
                // The shore dropped the damaged copy; the file is offered again.
                FileSystemHelpers.ForciblyMoveFile(path, Path.Combine(this.GetOutQueueFolder(channelData), Path.GetFileName(path)));
                this.OnFileTransferAborted(channelData, false);
            }
            MpxChannelData.FileReadLocks.TryRemove(path, out _);
            channelData.OutgoingFileName = null;
            channelData.OutgoingState = MpxSocketHandlerChannelState.Idle;
        }

        /// <summary>
        /// Opens (or reopens, to resume) the incoming file in the tenant's temporary folder and
        /// tells the shore where to continue.
        /// </summary>
        private void StartIncomingFile(MpxChannelData channelData, string name, long size)
        {
            if (channelData.IncomingState != MpxSocketHandlerChannelState.Idle || string.IsNullOrEmpty(name) || size < 0)
            {
                throw new InvalidDataException($"Unexpected file {name} on channel {channelData.Channel}.");
            }
            var path = Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantTemporaryFolder(this.Tenant.TenantUid), "incoming", name);
            FileSystemHelpers.ForciblyPrepareTargetFilePath(path);
            MpxChannelData.FileWriteLocks[path] = true;
            channelData.IncomingFileName = path;
            channelData.IncomingStream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
            if (channelData.IncomingStream.Length > size)
            {
                channelData.IncomingStream.SetLength(0);
            }
            var position = channelData.IncomingStream.Length;
            channelData.IncomingCrc32 = Crc32.Compute(channelData.IncomingStream, position);
            channelData.IncomingStreamSize = size;
            channelData.IncomingBytesLeft = size - position;
            channelData.IncomingState = MpxSocketHandlerChannelState.Transferring;
            this.Send(MpxFrame.CreateInt64(MpxFrameType.FileResume, channelData.Channel, position));
            this.OnFileTransferStarted(channelData, true, position, size);
        }

        private void ReceiveBlock(MpxChannelData channelData, byte[] block)
        {
            if (channelData.IncomingState == MpxSocketHandlerChannelState.Idle || block.Length > channelData.IncomingBytesLeft)
            {
                throw new InvalidDataException($"Unexpected data on channel {channelData.Channel}.");
            }
            channelData.IncomingStream.Write(block, 0, block.Length);
            channelData.IncomingCrc32 = Crc32.Append(channelData.IncomingCrc32, block, 0, block.Length);
            channelData.IncomingBytesLeft -= block.Length;
            this.OnFileTransferProgress(channelData, true, block.Length);
        }

        /// <summary>
        /// Moves a complete file with a matching checksum into the in queue; drops a damaged one.
        /// Either way the shore is told.
        /// </summary>
        private void EndIncomingFile(MpxChannelData channelData, uint crc32)
        {
            if (channelData.IncomingState == MpxSocketHandlerChannelState.Idle)
            {
                throw new InvalidDataException($"Unexpected end of file on channel {channelData.Channel}.");
            }
            channelData.IncomingStream.Close();
            channelData.IncomingStream = null;
            var path = channelData.IncomingFileName;
            var stored = channelData.IncomingBytesLeft == 0 && crc32 == channelData.IncomingCrc32;
            if (stored)
            {
                var destination = Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantInQueueFolder(this.Tenant.TenantUid), Path.GetFileName(path));
                FileSystemHelpers.ForciblyMoveFile(ref path, destination);
                this.TriggerFileSystemEvent(destination);
                this.OnFileTransferEnded(channelData, true);
            }
            else
            {
                FileSystemHelpers.ForciblyDeleteFile(path);
                this.AddMessage(channelData, MessageLevel.Warning, "ShoreServer", $"The file {Path.GetFileName(path)} arrived damaged and will be transferred again.");
                this.OnFileTransferAborted(channelData, true);
            }
            MpxChannelData.FileWriteLocks.TryRemove(channelData.IncomingFileName, out _);
            channelData.IncomingFileName = null;
            channelData.IncomingState = MpxSocketHandlerChannelState.Idle;
            this.Send(MpxFrame.CreateByte(MpxFrameType.FileAck, channelData.Channel, (byte)(stored ? 1 : 0)));
        }

        private string GetOutQueueFolder(MpxChannelData channelData)
        {
            return Path.Combine(OrillaFileSystemHelpers.GetOrillaVesselTenantOutQueueFolder(this.Tenant.TenantUid), channelData.ChannelName);
        }

        private MpxChannelData[] CreateChannels()
        {
            return Enumerable.Range(0, ChannelCount).Select(channel => new MpxChannelData(this._kernel, channel)).ToArray();
        }

        private void Send(MpxFrame frame)
        {
            this._eventArgs.TxBuffer.Add(frame.ToArray());
        }

        private static bool TryTakeFrame(DynamicBuffer buffer, out MpxFrame frame)
        {
            frame = null;
            if (buffer.Count < MpxFrame.HeaderSize)
            {
                return false;
            }
            var header = new byte[MpxFrame.HeaderSize];
            for (var i = 0; i < header.Length; i++)
            {
                header[i] = buffer[i];
            }
            var bytes = new byte[MpxFrame.HeaderSize + MpxFrame.GetPayloadLength(header)];
            if (buffer.Count < bytes.Length)
            {
                return false;
            }
            buffer.Remove(bytes, 0, bytes.Length);
            frame = MpxFrame.FromArray(bytes);
            return true;
        }
    }
}
