// Part of the working replacement of the maker's socket-server library: the per-connection event engine.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using AsyncSocketHandlerLib.Arguments;
using AsyncSocketHandlerLib.Containers;
using AsyncSocketHandlerLib.Exceptions;
using AsyncSocketHandlerLib.Logging;
using FrameworkClasses.Buffers;
using FrameworkClasses.Configuration;
using FrameworkClasses.MemoryManagement;
using Ninject;
using Org.BouncyCastle.Asn1.X509;

namespace AsyncSocketHandlerLib.Handlers
{
    /// <summary>
    /// Runs one connection at a time as a sequence of steps that the subclass chooses through
    /// <see cref="HandleSocketBEventArgs.NextAction"/> in its event handlers:
    /// <list type="bullet">
    /// <item>Initialize raises OnHandleInitialize (every accepted connection starts here);</item>
    /// <item>Poll waits up to the poll interval for data, then raises OnHandlePoll;</item>
    /// <item>Receive reads up to Count bytes into RxBuffer, then raises OnHandleReceive;</item>
    /// <item>Send writes the whole TxBuffer, then raises OnHandleSend;</item>
    /// <item>Wait raises OnHandleAsyncAction and waits for its task;</item>
    /// <item>Disconnect ends the session.</item>
    /// </list>
    /// A session ends on Disconnect, when the other side closes, when the stage timeout passes
    /// without <see cref="SetActivityTimestamp"/>, when the pool stops, or on an exception (which
    /// raises OnHandleException first). Then the socket is closed and OnHandleDisconnect (only if a
    /// connection was made), OnHandleReset and OnCompleted are raised, and the handler goes back to
    /// its pool. The session runs on the thread that calls <see cref="StartHandlingSocket"/>.
    /// </summary>
    public abstract class SocketHandlerBase
    {
        private const int DefaultStageTimeoutSeconds = 120;
        private const int DefaultPollIntervalMs = 100;
        private const int WaitSliceMs = 100;
        private const int AbortGraceMs = 5000;

        private static readonly ConcurrentDictionary<string, Tuple<X509Certificate2, string>> _CertificateCache = new ConcurrentDictionary<string, Tuple<X509Certificate2, string>>(StringComparer.OrdinalIgnoreCase);
        private static readonly object _CertificateCreationLock = new object();
        private static int _LastHandlerNumber;

        private readonly object _sessionLock = new object();
        private readonly IServiceMemoryManager _memoryManager;
        private readonly string _serviceName;
        private readonly object _pool;
        private readonly int _handlerNumber;
        private readonly HandleSocketBEventArgs _eventArgs;
        private bool _handlersSetUp;
        private bool _sessionActive;
        private volatile bool _abortRequested;
        private Socket _socket;
        private NetworkStream _networkStream;
        private Stream _stream;
        private EndPoint _remoteEndPoint;
        private double _activityTimestamp;
        private int _stageTimeoutSeconds = DefaultStageTimeoutSeconds;
        private int _pollIntervalMs = DefaultPollIntervalMs;

        /// <summary>
        /// Create a handler.
        /// </summary>
        /// <param name="kernel">The kernel the receive and send buffers come from.</param>
        /// <param name="memoryConfiguration">The receive and send buffer sizes.</param>
        /// <param name="memoryManager">The memory manager the I/O buffers come from.</param>
        /// <param name="serviceName">The name of the service, shown in the log.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="pool">The pool the handler goes back to after each session, or null.</param>
        protected SocketHandlerBase(IKernel kernel, IMemoryManagerConfiguration memoryConfiguration, IServiceMemoryManager memoryManager, string serviceName, IServiceLogger logger, object pool = null)
        {
            this.MemoryConfiguration = memoryConfiguration;
            this.Logger = logger;
            this._memoryManager = memoryManager;
            this._serviceName = serviceName;
            this._pool = pool;
            this._handlerNumber = Interlocked.Increment(ref _LastHandlerNumber);
            this._eventArgs = new HandleSocketBEventArgs(kernel.Get<DynamicBuffer>(), kernel.Get<DynamicBuffer>());
        }

        /// <summary>
        /// Raised when a session of an accepted connection starts (NextAction Initialize).
        /// </summary>
        protected event EventHandler<HandleSocketBEventArgs> OnHandleInitialize;

        /// <summary>
        /// Raised after an outbound connection was made; NextAction is Initialize.
        /// </summary>
        protected event EventHandler<HandleSocketBEventArgs> OnHandleConnect;

        /// <summary>
        /// Raised after the poll interval passed or data came in (NextAction Poll).
        /// </summary>
        protected event EventHandler<HandleSocketBEventArgs> OnHandlePoll;

        /// <summary>
        /// Raised after bytes were added to RxBuffer (NextAction Receive).
        /// </summary>
        protected event EventHandler<HandleSocketBEventArgs> OnHandleReceive;

        /// <summary>
        /// Raised after TxBuffer was written (NextAction Send).
        /// </summary>
        protected event EventHandler<HandleSocketBEventArgs> OnHandleSend;

        /// <summary>
        /// Raised for NextAction Wait; the engine waits for the returned task, then goes on with NextAction.
        /// </summary>
        protected event Func<object, HandleSocketBEventArgs, Task> OnHandleAsyncAction;

        /// <summary>
        /// Raised after the socket of a made connection was closed.
        /// </summary>
        protected event EventHandler<HandleSocketEventArgs> OnHandleDisconnect;

        /// <summary>
        /// Raised at the end of every session, so the handler can clear its per-connection state.
        /// </summary>
        protected event EventHandler OnHandleReset;

        /// <summary>
        /// Raised when a session failed with an exception, before it ends.
        /// </summary>
        protected event EventHandler<OnHandleExceptionEventArgs> OnHandleException;

        /// <summary>
        /// Raised last at the end of every session, before the handler goes back to its pool.
        /// </summary>
        public event EventHandler OnCompleted;

        /// <summary>
        /// Gets or sets whether TCP keep-alive is switched on for the connection of the next session.
        /// </summary>
        public bool KeepAlive { get; set; }

        /// <summary>
        /// Gets the logger.
        /// </summary>
        protected IServiceLogger Logger { get; }

        /// <summary>
        /// Gets the receive and send buffer sizes.
        /// </summary>
        protected IMemoryManagerConfiguration MemoryConfiguration { get; }

        /// <summary>
        /// Gets the handler to name in log calls for this connection.
        /// </summary>
        protected SocketHandlerBase SaeaHandler => this;

        /// <summary>
        /// Gets whether the connection runs TLS.
        /// </summary>
        protected bool SslStarted { get; private set; }

        /// <summary>
        /// Gets whether received bytes are waiting to be read from the socket.
        /// </summary>
        protected bool DataAvailable
        {
            get
            {
                try
                {
                    return this._socket != null && this._socket.Available > 0;
                }
                catch (ObjectDisposedException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Gets the local end point of the connection, or null when there is none.
        /// </summary>
        protected EndPoint LocalEndPoint => this._socket?.LocalEndPoint;

        /// <summary>
        /// Gets the monotonic clock the timestamps of the handlers are taken from.
        /// </summary>
        protected static HandlerTimer Timer { get; } = new HandlerTimer();

        /// <summary>
        /// Gets the <see cref="Timer"/> time in seconds at which the current session started.
        /// </summary>
        protected double HandlerStartTimestamp { get; private set; }

        /// <summary>
        /// Drops a cached certificate, so the next use reads its file again.
        /// </summary>
        /// <param name="path">The path of the certificate file.</param>
        public static void RemoveCertificateFromCache(string path)
        {
            if (path != null)
            {
                _CertificateCache.TryRemove(path, out _);
            }
        }

        /// <summary>
        /// Runs a session on the calling thread: with a <see cref="Socket"/> as state it serves that
        /// accepted connection; with any other state it connects to <see cref="GetRemoteEndPoint"/>
        /// first. Matches <see cref="WaitCallback"/>.
        /// </summary>
        /// <param name="state">An accepted socket, or null for an outbound connection.</param>
        public void StartHandlingSocket(object state)
        {
            lock (this._sessionLock)
            {
                if (this._sessionActive)
                {
                    throw new InvalidOperationException("The handler is already handling a connection.");
                }

                this._sessionActive = true;
                this._abortRequested = false;
                if (!this._handlersSetUp)
                {
                    this._handlersSetUp = true;
                    this.SetupHandlers();
                }
            }

            var e = this._eventArgs;
            e.NextAction = NextRequestedHandlerAction.Initialize;
            e.Count = 0;
            this._stageTimeoutSeconds = DefaultStageTimeoutSeconds;
            this._pollIntervalMs = DefaultPollIntervalMs;
            this.HandlerStartTimestamp = Timer.Duration;
            this.SetActivityTimestamp();
            var connected = false;

            try
            {
                var socket = state as Socket;
                if (socket == null)
                {
                    this.Connect();
                    connected = true;
                    this.Logger.LogSocketFlowMessage(this, "Connected");
                    this.OnHandleConnect?.Invoke(this, e);
                }
                else
                {
                    this.Attach(socket);
                    connected = true;
                    this.Logger.LogSocketFlowMessage(this, "Accepted connection");
                }

                this.RunSteps(e);
            }
            catch (Exception ex)
            {
                this.ReportException(ex, connected);
            }
            finally
            {
                this.EndSession(connected);
            }
        }

        /// <summary>
        /// Describes the handler and its connection for the log.
        /// </summary>
        /// <returns>The service name, the handler number and the remote end point.</returns>
        public override string ToString()
        {
            return $"{this._serviceName}#{this._handlerNumber} {this._remoteEndPoint}";
        }

        /// <summary>
        /// Subscribes the events of the subclass; called once, before the first session.
        /// </summary>
        protected virtual void SetupHandlers()
        {
        }

        /// <summary>
        /// Gets where an outbound session connects to (an <see cref="IPEndPoint"/> or a <see cref="DnsEndPoint"/>);
        /// subclasses that make outbound connections override it.
        /// </summary>
        /// <returns>The remote end point.</returns>
        protected virtual EndPoint GetRemoteEndPoint()
        {
            throw new NotSupportedException($"{this.GetType().Name} does not make outbound connections.");
        }

        /// <summary>
        /// Sets how long the session may go without <see cref="SetActivityTimestamp"/> before it is ended.
        /// </summary>
        /// <param name="seconds">The timeout in seconds.</param>
        protected void SetCurrentStageTimeoutSeconds(int seconds)
        {
            this._stageTimeoutSeconds = seconds;
        }

        /// <summary>
        /// Sets how long a Poll step waits for data before it raises OnHandlePoll.
        /// </summary>
        /// <param name="milliseconds">The interval in milliseconds.</param>
        protected void SetPollIntervalMs(int milliseconds)
        {
            this._pollIntervalMs = milliseconds;
        }

        /// <summary>
        /// Restarts the stage timeout.
        /// </summary>
        protected void SetActivityTimestamp()
        {
            this._activityTimestamp = Timer.Duration;
        }

        /// <summary>
        /// Runs the server side of a TLS handshake on the connection; afterwards all I/O is
        /// encrypted. Bytes already received into RxBuffer are handed to the handshake first.
        /// </summary>
        /// <param name="name">The name of the service, shown in the log.</param>
        /// <param name="sslProtocols">The allowed protocols; None lets the system choose.</param>
        /// <param name="encryptionPolicy">The encryption policy.</param>
        /// <param name="clientCertificateRequired">Whether the client must present a certificate.</param>
        /// <param name="localCertificateSelectionCallback">Chooses the server certificate, or null.</param>
        /// <param name="checkCertificateRevocation">Whether revocation is checked.</param>
        /// <param name="remoteCertificateValidationCallback">Validates the client certificate, or null.</param>
        /// <param name="serverCertificate">The server certificate with its private key.</param>
        /// <returns>The task of the handshake.</returns>
        protected async Task StartSslAsServer(string name, SslProtocols sslProtocols, EncryptionPolicy encryptionPolicy, bool clientCertificateRequired, LocalCertificateSelectionCallback localCertificateSelectionCallback, bool checkCertificateRevocation, RemoteCertificateValidationCallback remoteCertificateValidationCallback, X509Certificate serverCertificate)
        {
            var sslStream = this.CreateSslStream(remoteCertificateValidationCallback, localCertificateSelectionCallback, encryptionPolicy);
            this.Logger.LogSocketFlowMessage(this, $"Starting TLS as server ({name})");
            try
            {
                await sslStream.AuthenticateAsServerAsync(serverCertificate, clientCertificateRequired, sslProtocols, checkCertificateRevocation).ConfigureAwait(false);
            }
            catch
            {
                sslStream.Dispose();
                throw;
            }

            this.UseSslStream(sslStream);
        }

        /// <summary>
        /// Returns the server certificate stored at <paramref name="certificatePath"/>, creating (and
        /// storing) a new one when there is none or it no longer fits: expired, not signed by the
        /// current certificate authority, or missing one of the names. The certificate is signed by
        /// the certificate authority .pfx at <paramref name="certificateAuthorityCertificatePath"/>
        /// when that exists with its key, else it is self-signed. Certificates are cached by path
        /// (see <see cref="RemoveCertificateFromCache"/>).
        /// </summary>
        /// <param name="name">The name of the service (the organizational unit of the subject).</param>
        /// <param name="hostName">The host name (the common name, and the first alternative name).</param>
        /// <param name="alternativeNames">More DNS names or IP addresses the certificate is valid for.</param>
        /// <param name="keyPurposes">The extended key usages.</param>
        /// <param name="certificateAuthorityName">The name of the certificate authority (the organization of the subject).</param>
        /// <param name="certificatePath">Where the server certificate is stored (.pfx).</param>
        /// <param name="certificateAuthorityCertificatePath">Where the certificate authority's .pfx is stored.</param>
        /// <returns>The certificate with its private key.</returns>
        protected X509Certificate2 LoadOrCreateServerCertificate(string name, string hostName, string[] alternativeNames, KeyPurposeID[] keyPurposes, string certificateAuthorityName, string certificatePath, string certificateAuthorityCertificatePath)
        {
            var names = new[] { hostName }.Concat(alternativeNames ?? new string[0])
                .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var authority = LoadCertificateAuthority(certificateAuthorityCertificatePath);
            var cacheTag = (authority?.Thumbprint ?? string.Empty) + "|" + string.Join(",", names);

            if (_CertificateCache.TryGetValue(certificatePath, out var cached) && cached.Item2 == cacheTag)
            {
                return cached.Item1;
            }

            lock (_CertificateCreationLock)
            {
                if (_CertificateCache.TryGetValue(certificatePath, out cached) && cached.Item2 == cacheTag)
                {
                    return cached.Item1;
                }

                X509Certificate2 certificate = null;
                if (File.Exists(certificatePath))
                {
                    try
                    {
                        certificate = LoadPfx(File.ReadAllBytes(certificatePath));
                    }
                    catch (CryptographicException)
                    {
                        certificate = null;
                    }

                    if (certificate != null && !CertificateBuilder.IsUsable(certificate, authority, names))
                    {
                        certificate = null;
                    }
                }

                if (certificate == null)
                {
                    var pfx = CertificateBuilder.CreateServerCertificate(name, hostName, names, keyPurposes, certificateAuthorityName, authority != null ? certificateAuthorityCertificatePath : null);
                    var folder = Path.GetDirectoryName(Path.GetFullPath(certificatePath));
                    Directory.CreateDirectory(folder);
                    File.WriteAllBytes(certificatePath, pfx);
                    certificate = LoadPfx(pfx);
                    this.Logger.LogSocketFlowMessage(this, $"Created server certificate {certificate.Subject} ({(authority != null ? "signed by " + authority.Subject : "self-signed")})");
                }

                _CertificateCache[certificatePath] = Tuple.Create(certificate, cacheTag);
                return certificate;
            }
        }

        /// <summary>
        /// Ends the running session from another thread (the pool stops).
        /// </summary>
        internal void AbortSession()
        {
            this._abortRequested = true;
            this.CloseSocket();
        }

        private static X509Certificate2 LoadCertificateAuthority(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            if (_CertificateCache.TryGetValue(path, out var cached))
            {
                return cached.Item1;
            }

            if (!File.Exists(path))
            {
                return null;
            }

            X509Certificate2 authority;
            try
            {
                authority = LoadPfx(File.ReadAllBytes(path));
            }
            catch (CryptographicException)
            {
                return null;
            }

            if (!authority.HasPrivateKey)
            {
                return null;
            }

            _CertificateCache[path] = Tuple.Create(authority, string.Empty);
            return authority;
        }

        /// <summary>
        /// Loads a .pfx without password; such files carry either no password or an empty one.
        /// </summary>
        private static X509Certificate2 LoadPfx(byte[] pfx)
        {
            try
            {
                return new X509Certificate2(pfx, (string)null, X509KeyStorageFlags.Exportable);
            }
            catch (CryptographicException)
            {
                return new X509Certificate2(pfx, string.Empty, X509KeyStorageFlags.Exportable);
            }
        }

        private void Connect()
        {
            var endPoint = this.GetRemoteEndPoint() ?? throw new InvalidOperationException("No remote end point to connect to.");
            this._remoteEndPoint = endPoint;
            IPAddress[] addresses;
            int port;
            if (endPoint is DnsEndPoint dnsEndPoint)
            {
                addresses = Dns.GetHostAddresses(dnsEndPoint.Host);
                port = dnsEndPoint.Port;
            }
            else if (endPoint is IPEndPoint ipEndPoint)
            {
                addresses = new[] { ipEndPoint.Address };
                port = ipEndPoint.Port;
            }
            else
            {
                throw new NotSupportedException($"Cannot connect to a {endPoint.GetType().Name}.");
            }

            Exception lastException = new SocketException((int)SocketError.HostNotFound);
            foreach (var address in addresses)
            {
                var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                this.Logger.LogSocketFlowMessage(this, $"Connecting to {address}:{port}");
                try
                {
                    this._socket = socket;
                    if (this._abortRequested)
                    {
                        throw new OperationCanceledException("The pool was stopped.");
                    }

                    this.WaitFor(Task.Factory.FromAsync<EndPoint>(socket.BeginConnect, socket.EndConnect, new IPEndPoint(address, port), null));
                    this.Attach(socket);
                    return;
                }
                catch (Exception ex) when (!(ex is OperationCanceledException) && !this._abortRequested)
                {
                    lastException = ex;
                    this._socket = null;
                    socket.Close();
                }
            }

            throw lastException;
        }

        private void Attach(Socket socket)
        {
            this._socket = socket;
            socket.NoDelay = true;
            if (this.KeepAlive)
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            }

            this._remoteEndPoint = socket.RemoteEndPoint;
            this._networkStream = new NetworkStream(socket, false);
            this._stream = this._networkStream;
            if (this._abortRequested)
            {
                this.CloseSocket();
            }
        }

        private void RunSteps(HandleSocketBEventArgs e)
        {
            while (true)
            {
                if (this._abortRequested)
                {
                    this.Logger.LogSocketFlowMessage(this, "Session stopped");
                    return;
                }

                if (this.StageTimedOut())
                {
                    this.Logger.LogSocketFlowMessage(this, $"No activity for {this._stageTimeoutSeconds} s, disconnecting");
                    return;
                }

                switch (e.NextAction)
                {
                    case NextRequestedHandlerAction.Initialize:
                        this.OnHandleInitialize?.Invoke(this, e);
                        if (e.NextAction == NextRequestedHandlerAction.Initialize)
                        {
                            return;
                        }

                        break;

                    case NextRequestedHandlerAction.Poll:
                        if (!this.WaitForData())
                        {
                            this.Logger.LogSocketFlowMessage(this, "Connection closed by the remote side");
                            return;
                        }

                        this.OnHandlePoll?.Invoke(this, e);
                        break;

                    case NextRequestedHandlerAction.Receive:
                        if (!this.Receive(e))
                        {
                            this.Logger.LogSocketFlowMessage(this, "Connection closed by the remote side");
                            return;
                        }

                        this.OnHandleReceive?.Invoke(this, e);
                        break;

                    case NextRequestedHandlerAction.Send:
                        this.Send(e);
                        this.OnHandleSend?.Invoke(this, e);
                        break;

                    case NextRequestedHandlerAction.Wait:
                        this.RunAsyncActions(e);
                        break;

                    default:
                        return;
                }
            }
        }

        private bool WaitForData()
        {
            if (this.DataAvailable)
            {
                return true;
            }

            var socket = this._socket ?? throw new OperationCanceledException("The connection was closed.");
            var deadline = Timer.Duration + this._pollIntervalMs / 1000.0;
            while (!this._abortRequested)
            {
                var slice = Math.Min(WaitSliceMs, (int)((deadline - Timer.Duration) * 1000));
                if (slice <= 0)
                {
                    return true;
                }

                if (socket.Poll(slice * 1000, SelectMode.SelectRead))
                {
                    // readable without bytes means the other side closed the connection
                    return socket.Available > 0;
                }
            }

            return true;
        }

        private bool Receive(HandleSocketBEventArgs e)
        {
            var count = e.Count > 0 ? e.Count : this.MemoryConfiguration.ReceiveBufferSize;
            var buffer = this._memoryManager.TakeBuffer(count);
            var read = this._stream.ReadAsync(buffer, 0, count);
            try
            {
                var received = this.WaitFor(read);
                if (received <= 0)
                {
                    return false;
                }

                e.RxBuffer.Add(buffer, 0, received);
                return true;
            }
            finally
            {
                if (read.IsCompleted)
                {
                    this._memoryManager.ReturnBuffer(buffer);
                }
            }
        }

        private void Send(HandleSocketBEventArgs e)
        {
            if (e.TxBuffer.Count == 0)
            {
                return;
            }

            var chunkSize = Math.Max(1, this.MemoryConfiguration.SendBufferSize);
            var buffer = this._memoryManager.TakeBuffer(chunkSize);
            Task write = Task.CompletedTask;
            try
            {
                while (e.TxBuffer.Count > 0)
                {
                    var length = e.TxBuffer.Remove(buffer, 0, Math.Min(chunkSize, e.TxBuffer.Count));
                    write = this._stream.WriteAsync(buffer, 0, length);
                    this.WaitFor(write);
                }
            }
            finally
            {
                if (write.IsCompleted)
                {
                    this._memoryManager.ReturnBuffer(buffer);
                }
            }
        }

        private void RunAsyncActions(HandleSocketBEventArgs e)
        {
            var actions = this.OnHandleAsyncAction;
            if (actions == null)
            {
                e.NextAction = NextRequestedHandlerAction.Disconnect;
                return;
            }

            foreach (Func<object, HandleSocketBEventArgs, Task> action in actions.GetInvocationList())
            {
                var task = action(this, e);
                if (task != null)
                {
                    this.WaitFor(task);
                }
            }
        }

        private int WaitFor(Task<int> task)
        {
            this.WaitFor((Task)task);
            return task.Result;
        }

        /// <summary>
        /// Waits for a task of the session and throws its exception; when the pool stops or the
        /// stage times out meanwhile, the socket is closed, which ends any I/O the task is waiting for.
        /// </summary>
        private void WaitFor(Task task)
        {
            while (!((IAsyncResult)task).AsyncWaitHandle.WaitOne(WaitSliceMs))
            {
                if (this._abortRequested || this.StageTimedOut())
                {
                    var reason = this._abortRequested ? "The pool was stopped." : $"No activity for {this._stageTimeoutSeconds} s.";
                    this.CloseSocket();
                    try
                    {
                        task.Wait(AbortGraceMs);
                    }
                    catch (AggregateException)
                    {
                    }

                    throw new OperationCanceledException(reason);
                }
            }

            task.GetAwaiter().GetResult();
        }

        private bool StageTimedOut()
        {
            return this._stageTimeoutSeconds > 0 && Timer.Duration - this._activityTimestamp > this._stageTimeoutSeconds;
        }

        private SslStream CreateSslStream(RemoteCertificateValidationCallback remoteCertificateValidationCallback, LocalCertificateSelectionCallback localCertificateSelectionCallback, EncryptionPolicy encryptionPolicy)
        {
            if (this.SslStarted)
            {
                throw new InvalidOperationException("TLS was already started on this connection.");
            }

            var received = new byte[this._eventArgs.RxBuffer.Count];
            this._eventArgs.RxBuffer.Remove(received, 0, received.Length);
            return new SslStream(new PrefixedStream(this._networkStream, received), false, remoteCertificateValidationCallback, localCertificateSelectionCallback, encryptionPolicy);
        }

        private void UseSslStream(SslStream sslStream)
        {
            this._stream = sslStream;
            this.SslStarted = true;
            this.Logger.LogSocketFlowMessage(this, $"TLS started ({sslStream.SslProtocol}, {sslStream.CipherAlgorithm})");
        }

        private void ReportException(Exception exception, bool connected)
        {
            if (this._abortRequested || exception is OperationCanceledException)
            {
                this.Logger.LogSocketFlowMessage(this, $"Session ended: {exception.Message}");
                return;
            }

            // an I/O failure of a made connection: the other side or the network dropped it
            if (connected && (exception is IOException || exception is SocketException))
            {
                exception = new AggregateException(new SocketHandlerInternalException("The connection was aborted.", exception));
            }

            this.Logger.LogSocketHandlerException(exception, this, "The session failed");
            try
            {
                this.OnHandleException?.Invoke(this, new OnHandleExceptionEventArgs(exception));
            }
            catch (Exception ex)
            {
                this.Logger.LogSocketHandlerException(ex, this, "OnHandleException failed");
            }
        }

        private void EndSession(bool connected)
        {
            this.CloseSocket();
            if (connected)
            {
                this.Raise(() => this.OnHandleDisconnect?.Invoke(this, new HandleSocketEventArgs()), "OnHandleDisconnect");
            }

            this.Raise(() => this.OnHandleReset?.Invoke(this, EventArgs.Empty), "OnHandleReset");

            var stream = this._stream;
            this._stream = null;
            this._networkStream = null;
            this.SslStarted = false;
            if (stream != null)
            {
                this.Raise(stream.Dispose, "closing the stream");
            }

            this._eventArgs.RxBuffer.Remove(this._eventArgs.RxBuffer.Count);
            this._eventArgs.TxBuffer.Remove(this._eventArgs.TxBuffer.Count);
            this.Logger.LogSocketFlowMessage(this, "Session ended");

            lock (this._sessionLock)
            {
                this._sessionActive = false;
            }

            this.Raise(() => this.OnCompleted?.Invoke(this, EventArgs.Empty), "OnCompleted");
            (this._pool as IHandlerPool)?.Return(this);
        }

        private void Raise(Action raise, string what)
        {
            try
            {
                raise();
            }
            catch (Exception ex)
            {
                this.Logger.LogSocketHandlerException(ex, this, $"Exception in {what}");
            }
        }

        private void CloseSocket()
        {
            Socket socket;
            lock (this._sessionLock)
            {
                socket = this._socket;
                this._socket = null;
            }

            if (socket == null)
            {
                return;
            }

            try
            {
                if (socket.Connected)
                {
                    socket.Shutdown(SocketShutdown.Send);
                }
            }
            catch (Exception)
            {
                // the connection is already gone
            }

            socket.Close();
        }
    }
}
