// Stand-in for the shore server (not part of this repository): the shore end of one vessel session.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AsyncSocketHandlerLib.Arguments;
using AsyncSocketHandlerLib.Enums;
using FrameworkClasses.Buffers;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Handlers;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.FileManifests;
using GaldaTro.Orilla.Common.Models.Messages;
using GaldaTro.Orilla.Common.Models.Protocols;
using Ninject;

namespace ShoreStandIn
{
    /// <summary>
    /// One vessel session: checks the authentication, then receives files into the tenant's
    /// in_queue and sends the files of its out_queue (priority on channel 0, normal on channel 1,
    /// one at a time, in name order), exchanges JSON messages and answers idle queries, until the
    /// vessel ends the session or the connection closes. The frames are those of
    /// <see cref="MpxFrameType"/>.
    /// </summary>
    public class ShoreSession
    {
        private const int ChunkSize = 32 * 1024;
        private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(30);

        // The stand-in does not compress, so its channels get no compression buffers.
        private static readonly IKernel _Kernel = CreateKernel();

        private readonly ShoreServer _server;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly BlockingCollection<MpxFrame> _incoming = new BlockingCollection<MpxFrame>();
        private readonly MpxChannelData[] _channels = Enumerable.Range(0, 4).Select(c => new MpxChannelData(_Kernel, c)).ToArray();
        private readonly Dictionary<int, string> _sentCatalogs = new Dictionary<int, string>();
        private OrillaShoreServerConfigurationTenant _tenant;
        private DateTime _lastSent = DateTime.UtcNow;
        private bool _ended;

        /// <summary>
        /// Creates the session of an accepted connection.
        /// </summary>
        public ShoreSession(ShoreServer server, TcpClient client)
        {
            _server = server;
            _client = client;
            _stream = client.GetStream();
        }

        /// <summary>
        /// Whether the session is over.
        /// </summary>
        public bool Ended { get; private set; }

        /// <summary>
        /// Runs the session on a thread of its own.
        /// </summary>
        public void Start()
        {
            new Thread(Run) { IsBackground = true, Name = "ShoreServer.Session" }.Start();
        }

        /// <summary>
        /// Closes the connection, which ends the session.
        /// </summary>
        public void Close()
        {
            _client.Close();
        }

        private static IKernel CreateKernel()
        {
            var kernel = new StandardKernel(new NinjectSettings { AllowNullInjection = true });
            kernel.Bind<DynamicBuffer>().ToMethod(context => null);
            return kernel;
        }

        private void Run()
        {
            try
            {
                new Thread(ReadFrames) { IsBackground = true, Name = "ShoreServer.SessionReader" }.Start();
                if (!_incoming.TryTake(out var first, TimeSpan.FromMinutes(1)) || first == null || first.Type != MpxFrameType.Authenticate)
                {
                    return;
                }
                var result = Authenticate(first.Payload);
                var configurationChanged = result == AuthenticationResult.Succeeded && _server.ConfigurationChanged(_tenant);
                Send(new MpxFrame(MpxFrameType.AuthenticationResult, 0, new[] { (byte)result, (byte)(configurationChanged ? 1 : 0) }));
                var busy = false;
                while (result == AuthenticationResult.Succeeded && !_ended)
                {
                    // While files are being sent the loop does not wait for frames.
                    var timeout = busy ? 0 : 20;
                    while (!_ended && _incoming.TryTake(out var frame, timeout))
                    {
                        if (frame == null)
                        {
                            return;
                        }
                        Handle(frame);
                        timeout = 0;
                    }
                    busy = Pump();
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Shore session: {e}");
            }
            finally
            {
                _client.Close();
                foreach (var channel in _channels)
                {
                    channel.Dispose();
                }
                Ended = true;
            }
        }

        private void ReadFrames()
        {
            try
            {
                MpxFrame frame;
                do
                {
                    frame = ReadFrame(_stream);
                    _incoming.Add(frame);
                }
                while (frame != null);
            }
            catch (Exception)
            {
                _incoming.Add(null);
            }
        }

        /// <summary>
        /// Reads one frame from a stream; returns null when the stream ends before a header.
        /// </summary>
        private static MpxFrame ReadFrame(Stream stream)
        {
            var header = new byte[MpxFrame.HeaderSize];
            if (!ReadExactly(stream, header, header.Length))
            {
                return null;
            }
            var payload = new byte[MpxFrame.GetPayloadLength(header)];
            if (!ReadExactly(stream, payload, payload.Length))
            {
                throw new EndOfStreamException();
            }
            return new MpxFrame((MpxFrameType)header[0], header[1], payload);
        }

        private static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            var offset = 0;
            while (offset < count)
            {
                var read = stream.Read(buffer, offset, count - offset);
                if (read <= 0)
                {
                    return false;
                }
                offset += read;
            }
            return true;
        }

        /// <summary>
        /// Checks the credentials hash, the tenant and the machine information of the
        /// authentication blob.
        /// </summary>
        private AuthenticationResult Authenticate(byte[] blob)
        {
            var configuration = _server.Settings.Configuration;
            var result = configuration.AuthenticateClient(blob, out _tenant);
            if (result != AuthenticationResult.Succeeded)
            {
                return result;
            }
            if (!configuration.Enabled)
            {
                return AuthenticationResult.ServiceDisabled;
            }
            if (!_tenant.Enabled || !_tenant.ClientConfiguration.Enabled)
            {
                return AuthenticationResult.AccountDisabled;
            }
            var machine = Encoding.UTF8.GetString(blob, 32, blob.Length - 32).FromJson<MachineAuthenticationInformation>();
            var clientSettings = _tenant.ServerSettings.ClientSettings;
            var addresses = (machine.IpAddresses ?? new string[0]).Concat(new[] { machine.LocalIpAddress, ((IPEndPoint)_client.Client.RemoteEndPoint).Address.ToString() });
            if (!IsAllowed(clientSettings.AllowedIpAddresses, addresses)
                || !IsAllowed(clientSettings.AllowedMachineNames, new[] { machine.MachineName })
                || !IsAllowed(clientSettings.AllowedHostNames, machine.HostNames ?? new string[0]))
            {
                return AuthenticationResult.AddressDenied;
            }
            return AuthenticationResult.Succeeded;
        }

        private static bool IsAllowed(string[] allowed, IEnumerable<string> values)
        {
            return allowed == null || allowed.Length == 0 || values.Any(v => allowed.Contains(v, StringComparer.OrdinalIgnoreCase));
        }

        private void Handle(MpxFrame frame)
        {
            var channel = _channels[frame.Channel];
            switch (frame.Type)
            {
                case MpxFrameType.FileStart:
                    StartIncomingFile(channel, frame.ReadFileName(), frame.ReadInt64());
                    break;
                case MpxFrameType.FileData:
                    channel.IncomingStream.Write(frame.Payload, 0, frame.Payload.Length);
                    channel.IncomingCrc32 = Crc32.Append(channel.IncomingCrc32, frame.Payload, 0, frame.Payload.Length);
                    channel.IncomingBytesLeft -= frame.Payload.Length;
                    break;
                case MpxFrameType.FileEnd:
                    EndIncomingFile(channel, frame.ReadCrc32());
                    break;
                case MpxFrameType.FileResume:
                    channel.OutgoingStream = new FileStream(channel.OutgoingFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                    channel.OutgoingCrc32 = Crc32.Compute(channel.OutgoingStream, frame.ReadInt64());
                    if (channel.OutgoingStream.Position == channel.OutgoingStreamSize)
                    {
                        Send(MpxFrame.CreateFileEnd(channel.Channel, channel.OutgoingCrc32));
                    }
                    break;
                case MpxFrameType.FileAck:
                    EndOutgoingFile(channel, frame.ReadByte() == 1);
                    break;
                case MpxFrameType.Message:
                    var message = frame.ReadMessage();
                    message.ReceivedAt = DateTime.UtcNow;
                    _server.HandleMessage(_tenant, message);
                    break;
                case MpxFrameType.IdleQuery:
                    // Replies to messages handled so far go out before the answer.
                    SendMessages();
                    var idle = _channels.All(c => c.IncomingState == MpxSocketHandlerChannelState.Idle && c.OutgoingState == MpxSocketHandlerChannelState.Idle)
                        && _channels.Take(2).All(c => GetOutQueue(c).Count == 0);
                    Send(MpxFrame.CreateByte(MpxFrameType.Idle, 0, (byte)(idle ? 1 : 0)));
                    break;
                case MpxFrameType.End:
                    _ended = true;
                    break;
            }
        }

        /// <summary>
        /// Sends what changed in the out queues' catalogs, the queued messages, the next block of
        /// each outgoing file, and a ping when nothing else was sent for a while. Returns whether a
        /// file is being sent.
        /// </summary>
        private bool Pump()
        {
            foreach (var channel in _channels.Take(2))
            {
                var queue = GetOutQueue(channel);
                var catalog = queue.ToDictionary(f => f.Name, f => f.Length);
                var json = catalog.ToJson();
                if (!_sentCatalogs.TryGetValue(channel.Channel, out var sent) || sent != json)
                {
                    _sentCatalogs[channel.Channel] = json;
                    Send(MpxFrame.CreateCatalog(channel.Channel, catalog));
                }

                if (channel.OutgoingState == MpxSocketHandlerChannelState.Idle && queue.Count > 0)
                {
                    channel.OutgoingFileName = queue[0].FullName;
                    channel.OutgoingStreamSize = queue[0].Length;
                    channel.OutgoingState = MpxSocketHandlerChannelState.Transferring;
                    Send(MpxFrame.CreateFileStart(channel.Channel, queue[0].Name, queue[0].Length));
                }
                else if (channel.OutgoingStream != null && channel.OutgoingStream.Position < channel.OutgoingStreamSize)
                {
                    var block = new byte[Math.Min(ChunkSize, channel.OutgoingStreamSize - channel.OutgoingStream.Position)];
                    var read = channel.OutgoingStream.Read(block, 0, block.Length);
                    channel.OutgoingCrc32 = Crc32.Append(channel.OutgoingCrc32, block, 0, read);
                    Send(new MpxFrame(MpxFrameType.FileData, channel.Channel, block.Take(read).ToArray()));
                    if (channel.OutgoingStream.Position >= channel.OutgoingStreamSize)
                    {
                        Send(MpxFrame.CreateFileEnd(channel.Channel, channel.OutgoingCrc32));
                    }
                }
            }

            SendMessages();

            if (DateTime.UtcNow - _lastSent > PingInterval)
            {
                Send(new MpxFrame(MpxFrameType.Ping, 0));
            }
            return _channels.Any(c => c.OutgoingStream != null && c.OutgoingStream.Position < c.OutgoingStreamSize);
        }

        private void SendMessages()
        {
            while (ShoreServerMessageOutQueue.Instance.TryDequeueMessage(_tenant, out var message))
            {
                message.SentAt = DateTime.UtcNow;
                Send(MpxFrame.CreateMessage(message));
            }
        }

        private void StartIncomingFile(MpxChannelData channel, string name, long size)
        {
            var path = Path.Combine(_server.GetTenantFolder(_tenant.TenantUid), "transactions", name);
            FileSystemHelpers.ForciblyPrepareTargetFilePath(path);
            channel.IncomingFileName = path;
            channel.IncomingStream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            if (channel.IncomingStream.Length > size)
            {
                channel.IncomingStream.SetLength(0);
            }
            channel.IncomingCrc32 = Crc32.Compute(channel.IncomingStream, channel.IncomingStream.Length);
            channel.IncomingBytesLeft = size - channel.IncomingStream.Length;
            channel.IncomingState = MpxSocketHandlerChannelState.Transferring;
            Send(MpxFrame.CreateInt64(MpxFrameType.FileResume, channel.Channel, channel.IncomingStream.Length));
        }

        private void EndIncomingFile(MpxChannelData channel, uint crc32)
        {
            channel.IncomingStream.Close();
            channel.IncomingStream = null;
            var stored = channel.IncomingBytesLeft == 0 && crc32 == channel.IncomingCrc32;
            if (stored)
            {
                FileSystemHelpers.ForciblyMoveFile(channel.IncomingFileName, Path.Combine(_server.GetTenantFolder(_tenant.TenantUid), "in_queue", Path.GetFileName(channel.IncomingFileName)));
            }
            else
            {
                FileSystemHelpers.ForciblyDeleteFile(channel.IncomingFileName);
            }
            channel.IncomingFileName = null;
            channel.IncomingState = MpxSocketHandlerChannelState.Idle;
            Send(MpxFrame.CreateByte(MpxFrameType.FileAck, channel.Channel, (byte)(stored ? 1 : 0)));
        }

        /// <summary>
        /// A file the vessel stored leaves the out queue; for mail, its message is recorded in the
        /// recipient mailbox's message states. A rejected file is offered again.
        /// </summary>
        private void EndOutgoingFile(MpxChannelData channel, bool stored)
        {
            channel.OutgoingStream.Close();
            channel.OutgoingStream = null;
            var path = channel.OutgoingFileName;
            if (stored)
            {
                if (path.EndsWith(".content.msg.manifest.json", StringComparison.OrdinalIgnoreCase))
                {
                    var manifest = File.ReadAllText(path).FromJson<MessageFileManifest>();
                    if (manifest.Inbound && _tenant.ClientConfiguration.TryFindMailbox(manifest.MailboxAddress, out var mailbox))
                    {
                        _server.GetMailboxInfo(_tenant.TenantUid).Update(mailbox.MailboxUid, manifest.MessageId, info => { });
                    }
                }
                FileSystemHelpers.ForciblyDeleteFile(path);
            }
            channel.OutgoingFileName = null;
            channel.OutgoingState = MpxSocketHandlerChannelState.Idle;
        }

        private List<FileInfo> GetOutQueue(MpxChannelData channel)
        {
            var folder = new DirectoryInfo(Path.Combine(_server.GetTenantFolder(_tenant.TenantUid), "out_queue", channel.ChannelName));
            return folder.Exists ? folder.GetFiles().OrderBy(f => f.Name, StringComparer.Ordinal).ToList() : new List<FileInfo>();
        }

        private void Send(MpxFrame frame)
        {
            var bytes = frame.ToArray();
            _stream.Write(bytes, 0, bytes.Length);
            _lastSent = DateTime.UtcNow;
        }
    }
}
