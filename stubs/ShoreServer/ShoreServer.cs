// Stand-in for the shore server and its mail API (neither is part of this repository): a small
// working replacement that vessel servers can hold sessions with and download their settings from.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Handlers;
using GaldaTro.Orilla.Common.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.Messages;

namespace ShoreStandIn
{
    /// <summary>
    /// The shore end of the vessel sessions (TCP) and the mail API (HTTP, see
    /// <see cref="ShoreMailApi"/>) for the tenants of its settings. Each tenant's data lies in
    /// shore_data/tenant_#&lt;uid&gt;/ beside the program: in_queue/ (files received from the vessel),
    /// out_queue/priority|normal/ (files to send to the vessel), transactions/ (files partly
    /// received), messages/ (the JSON message queues), mailboxinfo.json (message states),
    /// backup/ (Backup messages) and the last message of any other kind as &lt;name&gt;.json.
    /// </summary>
    public class ShoreServer
    {
        private readonly ConcurrentDictionary<long, ShoreMailboxInfoStore> _mailboxInfos = new ConcurrentDictionary<long, ShoreMailboxInfoStore>();
        private readonly List<ShoreSession> _sessions = new List<ShoreSession>();
        private TcpListener _listener;
        private ShoreMailApi _mailApi;
        private Thread _acceptThread;

        /// <summary>
        /// Creates the stand-in for the given settings.
        /// </summary>
        public ShoreServer(ShoreServerSettings settings)
        {
            Settings = settings;
        }

        /// <summary>
        /// The settings.
        /// </summary>
        public ShoreServerSettings Settings { get; }

        /// <summary>
        /// The port of the vessel sessions (known after <see cref="Start"/>).
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// The port of the mail API (known after <see cref="Start"/>).
        /// </summary>
        public int HttpPort { get; private set; }

        /// <summary>
        /// The base URL of the mail API, as vessels must have it in their settings.
        /// </summary>
        public string BaseUrl => $"http://{Settings.Address}:{HttpPort}/mailapi/";

        /// <summary>
        /// The PKCS#12 bytes of the certificate authority served to vessels.
        /// </summary>
        public byte[] CertificateAuthority { get; private set; }

        /// <summary>
        /// The folder that holds the tenant folders.
        /// </summary>
        public static string DataFolder => Path.Combine(EnvironmentHelper.GetApplicationRootDirectory(), "shore_data");

        /// <summary>
        /// Starts both endpoints. The vessel configuration each tenant is served gets the stand-in's
        /// own addresses and the hash of its certificate authority.
        /// </summary>
        public void Start()
        {
            CertificateAuthority = ShoreCertificateAuthority.LoadOrCreate(Settings.CertificateAuthorityPath ?? Path.Combine(DataFolder, "ca.pfx"));
            _listener = new TcpListener(IPAddress.Parse(Settings.Address), Settings.Port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            HttpPort = Settings.HttpPort != 0 ? Settings.HttpPort : GetFreePort();

            string certificateHash;
            using (var sha256 = SHA256.Create())
            {
                certificateHash = BitConverter.ToString(sha256.ComputeHash(CertificateAuthority)).Replace("-", "").ToLowerInvariant();
            }
            foreach (var tenant in Settings.Configuration.Tenants.ToThreadSafeEnumerable())
            {
                var serverSettings = tenant.ClientConfiguration.ServerSettings;
                serverSettings.Settings.BaseUrl = BaseUrl;
                serverSettings.Settings.CertAuthorityPkfHash = certificateHash;
                serverSettings.ShoreServer.Address = Settings.Address;
                serverSettings.ShoreServer.Port = (uint)Port;
            }

            _mailApi = new ShoreMailApi(this);
            _mailApi.Start();
            _acceptThread = new Thread(AcceptConnections) { IsBackground = true, Name = "ShoreServer.Accept" };
            _acceptThread.Start();
        }

        /// <summary>
        /// Stops both endpoints and ends the running sessions.
        /// </summary>
        public void Stop()
        {
            _listener?.Stop();
            _mailApi?.Stop();
            lock (_sessions)
            {
                foreach (var session in _sessions)
                {
                    session.Close();
                }
                _sessions.Clear();
            }
            _acceptThread?.Join(5000);
        }

        /// <summary>
        /// The folder of a tenant.
        /// </summary>
        public string GetTenantFolder(long tenantUid)
        {
            return Path.GetDirectoryName(OrillaFileSystemHelpers.GetOrillaShoreTenantMessagesFolder(tenantUid));
        }

        /// <summary>
        /// The message states of a tenant's mailboxes.
        /// </summary>
        public ShoreMailboxInfoStore GetMailboxInfo(long tenantUid)
        {
            return _mailboxInfos.GetOrAdd(tenantUid, uid => new ShoreMailboxInfoStore(GetTenantFolder(uid)));
        }

        /// <summary>
        /// The tenant whose vessel configuration has these credentials, or null.
        /// </summary>
        public OrillaShoreServerConfigurationTenant FindTenant(string username, string password)
        {
            return Settings.Configuration.Tenants.ToThreadSafeEnumerable().FirstOrDefault(t =>
                t.ClientConfiguration.ServerSettings.Settings.Username == username && t.ClientConfiguration.ServerSettings.Settings.Password == password);
        }

        /// <summary>
        /// Whether the vessel configuration of a tenant differs from the one it last downloaded.
        /// </summary>
        internal bool ConfigurationChanged(OrillaShoreServerConfigurationTenant tenant)
        {
            var path = GetServedConfigurationPath(tenant);
            return !File.Exists(path) || File.ReadAllText(path) != HashHelper.GetSha256HexStringOfString(tenant.ClientConfiguration.ToJson(), Encoding.UTF8);
        }

        /// <summary>
        /// Remembers (by its hash) the vessel configuration a tenant downloaded.
        /// </summary>
        internal void ConfigurationServed(OrillaShoreServerConfigurationTenant tenant)
        {
            var path = GetServedConfigurationPath(tenant);
            FileSystemHelpers.ForciblyPrepareTargetFilePath(path);
            File.WriteAllText(path, HashHelper.GetSha256HexStringOfString(tenant.ClientConfiguration.ToJson(), Encoding.UTF8));
        }

        private string GetServedConfigurationPath(OrillaShoreServerConfigurationTenant tenant)
        {
            return Path.Combine(GetTenantFolder(tenant.TenantUid), "clientsettings.sha256");
        }

        /// <summary>
        /// Stores a message from a vessel in the tenant's in queue, then handles what the in queue
        /// holds: message states are applied, RequestMailboxInfo is answered through the out queue,
        /// backups are saved, anything else is kept as its latest JSON.
        /// </summary>
        internal void HandleMessage(OrillaShoreServerConfigurationTenant tenant, Message message)
        {
            ShoreServerMessageInQueue.Instance.EnqueueMessage(tenant, message);
            while (ShoreServerMessageInQueue.Instance.TryDequeueMessage(tenant, out message))
            {
                var tenantFolder = GetTenantFolder(tenant.TenantUid);
                switch (message.Payload)
                {
                    case RequestMailboxInfoPayload request:
                        ShoreServerMessageOutQueue.Instance.EnqueueMessage(tenant, new Message
                        {
                            Name = MessageNames.UpdateMailboxInfo,
                            Payload = GetMailboxInfo(tenant.TenantUid).GetUpdate(request.MailboxUid, request.ModifiedSince)
                        });
                        break;
                    case BackupMessagePayload backup:
                        OrillaBackupHelper.SaveFileFromBackupMessage(Path.Combine(tenantFolder, "backup"), backup);
                        break;
                    default:
                        if (!GetMailboxInfo(tenant.TenantUid).Apply(message))
                        {
                            message.ToJsonFile(Path.Combine(tenantFolder, Path.GetFileName(message.Name) + ".json"), true);
                        }
                        break;
                }
            }
        }

        private void AcceptConnections()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }
                var session = new ShoreSession(this, client);
                lock (_sessions)
                {
                    _sessions.RemoveAll(s => s.Ended);
                    _sessions.Add(session);
                }
                session.Start();
            }
        }

        private static int GetFreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Runs the stand-in: <c>ShoreServer.exe [settings.json]</c> (default ShoreServer.json beside
        /// the program) until Q is entered; <c>ShoreServer.exe --encrypt user password</c> prints the
        /// encryptedPassword value of a vessel configuration.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "--encrypt")
            {
                Console.WriteLine(OrillaSecurityHelper.Encrypt(args[2], args[1]));
                return 0;
            }
            var path = args.Length > 0 ? args[0] : Path.Combine(EnvironmentHelper.GetApplicationRootDirectory(), "ShoreServer.json");
            var server = new ShoreServer(File.ReadAllText(path).FromJson<ShoreServerSettings>());
            server.Start();
            Console.WriteLine($"Shore server stand-in: sessions on {server.Settings.Address}:{server.Port}, mail API at {server.BaseUrl}, data in {DataFolder}. Enter Q to stop.");
            string line;
            while ((line = Console.ReadLine()) == null || !line.Trim().Equals("Q", StringComparison.OrdinalIgnoreCase))
            {
                if (line == null)
                {
                    // No console input (started in the background): run until the process is ended.
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            server.Stop();
            return 0;
        }
    }
}
