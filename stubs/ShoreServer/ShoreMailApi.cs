// Stand-in for the shore mail API (not part of this repository): the HTTP endpoints vessel servers
// download their configuration, messaging limits and certificate authority from.

using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using FrameworkClasses.Containers;
using FrameworkClasses.Helpers;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Common.Models.FileManifests;

namespace ShoreStandIn
{
    /// <summary>
    /// Serves POST &lt;BaseUrl&gt;clientsettings, limits and certificate with an HttpListener. A
    /// request must carry the basic credentials of a tenant's vessel configuration: none gives 401,
    /// wrong ones 403.
    /// </summary>
    public class ShoreMailApi
    {
        private readonly ShoreServer _server;
        private readonly HttpListener _listener = new HttpListener();
        private Thread _thread;

        /// <summary>
        /// Creates the mail API of a stand-in.
        /// </summary>
        public ShoreMailApi(ShoreServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Starts listening on the server's base URL.
        /// </summary>
        public void Start()
        {
            _listener.Prefixes.Add(_server.BaseUrl);
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true, Name = "ShoreServer.MailApi" };
            _thread.Start();
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }
                try
                {
                    Handle(context.Request, context.Response);
                    context.Response.Close();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"Mail API: {context.Request.Url}: {e.Message}");
                    context.Response.Abort();
                }
            }
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            // The body (pending run logs) is read and not kept.
            request.InputStream.CopyTo(Stream.Null);

            var authorization = request.Headers["Authorization"];
            if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"mailapi\"");
                return;
            }
            var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim())).Split(new[] { ':' }, 2);
            var tenant = credentials.Length == 2 ? _server.FindTenant(credentials[0], credentials[1]) : null;
            if (tenant == null)
            {
                response.StatusCode = 403;
                return;
            }

            switch (request.Url.Segments.Last().Trim('/').ToLowerInvariant())
            {
                case "clientsettings":
                    var settings = new { settingsType = "Orilla Client Settings", tenant = tenant.ClientConfiguration };
                    Write(response, "application/json", Encoding.UTF8.GetBytes(settings.ToJson()));
                    _server.ConfigurationServed(tenant);
                    break;
                case "limits":
                    Write(response, "application/json", Encoding.UTF8.GetBytes(GetLimits(tenant).ToJson()));
                    break;
                case "certificate":
                    Write(response, "application/x-pkcs12", _server.CertificateAuthority);
                    break;
                default:
                    response.StatusCode = 404;
                    break;
            }
        }

        /// <summary>
        /// The tenant's mailboxes with their usage: the count and size of the messages received
        /// from each (the outgoing mail in the tenant's in_queue).
        /// </summary>
        private OrillaVesselServerMailboxLimits GetLimits(OrillaShoreServerConfigurationTenant tenant)
        {
            var configuration = tenant.ClientConfiguration;
            var mailboxes = configuration.Mailboxes.ToThreadSafeEnumerable()
                .Select(m => m.ToJson().FromJson<OrillaVesselServerConfigurationTenantMailbox>())
                .ToList();
            foreach (var mailbox in mailboxes)
            {
                mailbox.CurrentUsage = new OrillaVesselServerConfigurationTenantMailboxUsage();
            }

            var inQueue = Path.Combine(_server.GetTenantFolder(tenant.TenantUid), "in_queue");
            foreach (var manifestPath in Directory.Exists(inQueue) ? Directory.GetFiles(inQueue, "*.content.msg.manifest.json") : new string[0])
            {
                var manifest = File.ReadAllText(manifestPath).FromJson<MessageFileManifest>();
                var contentPath = manifestPath.Substring(0, manifestPath.Length - ".manifest.json".Length);
                if (!manifest.Inbound && !manifest.IsBackup && configuration.TryFindMailbox(manifest.MailboxAddress, out var sender) && File.Exists(contentPath))
                {
                    var usage = mailboxes.First(m => m.MailboxUid == sender.MailboxUid).CurrentUsage;
                    usage.messages++;
                    usage.bytes += new FileInfo(contentPath).Length;
                }
            }
            return new OrillaVesselServerMailboxLimits { Mailboxes = new ThreadSafeList<OrillaVesselServerConfigurationTenantMailbox>(mailboxes) };
        }

        private static void Write(HttpListenerResponse response, string contentType, byte[] body)
        {
            response.StatusCode = 200;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
