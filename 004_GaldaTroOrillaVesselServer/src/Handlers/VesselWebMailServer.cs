using System;
using System.IO;
using System.Net;
using AsyncSocketHandlerLib.Logging;
using Ninject;
using GaldaTro.Orilla.Common;
using GaldaTro.Orilla.Common.Models.Configuration;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    /// <summary>
    /// The webmail front end: an HTTP listener on the tenant's web server port that serves the
    /// files of the web root and hands PHP pages to php-cgi. A configuration update that changes
    /// the web server's port or enabled flag restarts or stops the listener.
    /// </summary>
    public class VesselWebMailServer
    {
        /// <summary>
        /// Looked up in this order when a folder is requested.
        /// </summary>
        private static readonly string[] DefaultDocuments = { "index.php", "index.html" };

        private readonly AutoLoadedOrillaVesselServerConfiguration _configuration;
        private readonly IServiceLogger _logger;
        private readonly object _syncRoot = new object();
        private bool _started;
        private HttpListener _listener;
        private PHPInfo _phpInfo;
        private PhpInterface _php;

        /// <summary>
        /// The settings the running listener was started with (false and 0 while none runs).
        /// </summary>
        private bool _enabled;
        private uint _port;

        /// <summary>
        /// Created by Ninject; nothing listens before <see cref="Start"/>.
        /// </summary>
        [Inject]
        public VesselWebMailServer(AutoLoadedOrillaVesselServerConfiguration configuration, IServiceLogger logger)
        {
            this._configuration = configuration;
            this._logger = logger;

            // Updates that arrive before Start or after Stop are ignored by the handler.
            this._configuration.OnUpdated += this.ConfigurationOnUpdated;
        }

        /// <summary>
        /// Starts listening when the tenant's web server is enabled; otherwise only follows the
        /// configuration until it is.
        /// </summary>
        public void Start()
        {
            lock (this._syncRoot)
            {
                if (this._started)
                    return;

                this._started = true;
                this._phpInfo = new PHPInfo();
                this.StartListener();
            }
        }

        /// <summary>
        /// Stops the listener; requests already being answered run to their end.
        /// </summary>
        public void Stop()
        {
            lock (this._syncRoot)
            {
                if (!this._started)
                    return;

                this._started = false;
                this.StopListener();
            }
        }

        private void ConfigurationOnUpdated(object sender, System.EventArgs e)
        {
            lock (this._syncRoot)
            {
                if (!this._started)
                    return;

                this.ReadSettings(out bool enabled, out uint port);
                if (enabled == this._enabled && port == this._port)
                {
                    this.ReadMailPorts();
                    return;
                }

                this._logger.LogProgramFlowInfoMessage($"WebMail | Retrieved new configuration (Enabled={enabled}, Port={port})");
                this.StopListener();
                this.StartListener();
            }
        }

        /// <summary>
        /// A web server without a tenant or with port 0 counts as disabled.
        /// </summary>
        private void ReadSettings(out bool enabled, out uint port)
        {
            OrillaVesselServerConfigurationTenantServerSettingsWebServer webServer = this._configuration.Tenant?.ServerSettings?.VesselServer?.WebServer;
            port = webServer?.Port ?? 0;
            enabled = webServer != null && webServer.Enabled && port != 0;
        }

        /// <summary>
        /// The PHP pages reach the vessel's own IMAP and SMTP servers on these ports.
        /// </summary>
        private void ReadMailPorts()
        {
            OrillaVesselServerConfigurationTenantServerSettingsVesselServer vesselServer = this._configuration.Tenant?.ServerSettings?.VesselServer;
            this._phpInfo.imapPort = vesselServer?.ImapServer?.Port ?? 0;
            this._phpInfo.smtpPort = vesselServer?.SmtpServer?.Port ?? 0;
        }

        private void StartListener()
        {
            this.ReadSettings(out this._enabled, out this._port);
            this.ReadMailPorts();

            if (!this._enabled)
            {
                this._logger.LogProgramFlowInfoMessage("WebMail | Not starting the web mail server because it's not enabled");
                return;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://+:{this._port}/");
            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                listener.Close();
                this._logger.LogException(ex, $"WebMail | Unable to listen on port {this._port}");
                VesselServerStatus.Instance.AddMessage(MessageLevel.Error, "WebMail", "Unable to register the web mail server on the configured port. Make sure no other process is listening on this port.", ex.Message);
                return;
            }

            PhpInterface php = new PhpCgiHandler();
            if (php.Start(this._logger, this._phpInfo))
            {
                this._php = php;
            }
            else
            {
                this._logger.LogProgramFlowInfoMessage($"WebMail | PHP handler {php.Name} not available ({this._phpInfo.phpCGIPath}); PHP pages are answered with 503");
            }

            this._listener = listener;
            listener.BeginGetContext(this.OnContext, listener);
            this._logger.LogProgramFlowInfoMessage($"WebMail | Started listening for HTTP requests on port {this._port}, web root {this._phpInfo.htmlRoot}");
        }

        private void StopListener()
        {
            if (this._listener != null)
            {
                // Stop first, so that the pending accept ends as a stopped listener's (see OnContext).
                this._listener.Stop();
                this._listener.Close();
                this._listener = null;
                this._logger.LogProgramFlowInfoMessage($"WebMail | Stopped listening on port {this._port}");
            }

            this._php?.Stop();
            this._php = null;
            this._enabled = false;
            this._port = 0;
        }

        private void OnContext(IAsyncResult result)
        {
            var listener = (HttpListener)result.AsyncState;
            HttpListenerContext context = null;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(this.OnContext, listener);
            }
            catch (Exception ex)
            {
                // Closing the listener ends the pending call with an exception; that is no error.
                if (listener.IsListening)
                    this._logger.LogException(ex, "WebMail | Unable to accept a request");
            }

            if (context != null)
                this.HandleRequest(context);
        }

        private void HandleRequest(HttpListenerContext context)
        {
            try
            {
                string fullPath = this.FindFile(Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
                PhpInterface php = this._php;

                if (fullPath == null)
                {
                    context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                }
                else if (fullPath.EndsWith(".php", StringComparison.OrdinalIgnoreCase))
                {
                    if (php == null)
                    {
                        context.Response.StatusCode = (int)HttpStatusCode.ServiceUnavailable;
                    }
                    else
                    {
                        php.HandlePhp(context.Request.RawUrl, context.Request.UrlReferrer?.ToString(), context, fullPath);
                        return;
                    }
                }
                else
                {
                    context.Response.ContentType = MimeKit.MimeTypes.GetMimeType(fullPath);
                    using (FileStream file = File.OpenRead(fullPath))
                    {
                        context.Response.ContentLength64 = file.Length;
                        file.CopyTo(context.Response.OutputStream);
                    }
                }

                context.Response.Close();
            }
            catch (Exception ex)
            {
                this._logger.LogException(ex, $"WebMail | Unable to answer {context.Request.HttpMethod} {context.Request.RawUrl}");
                context.Response.Abort();
            }
        }

        /// <summary>
        /// Maps a URL path below the web root to a file (a folder to its default document); null
        /// when there is none or the path leads out of the web root.
        /// </summary>
        private string FindFile(string relativePath)
        {
            string htmlRoot = this._phpInfo.htmlRoot;
            string fullPath = htmlRoot + relativePath.Replace('/', '\\');

            if (!Path.GetFullPath(fullPath).StartsWith(Path.GetFullPath(htmlRoot), StringComparison.OrdinalIgnoreCase))
                return null;

            if (Directory.Exists(fullPath))
            {
                fullPath = fullPath.TrimEnd('\\') + "\\";
                foreach (string document in DefaultDocuments)
                {
                    if (File.Exists(fullPath + document))
                        return fullPath + document;
                }

                return null;
            }

            return File.Exists(fullPath) ? fullPath : null;
        }
    }
}
