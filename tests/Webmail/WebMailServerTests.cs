using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using GaldaTro.Orilla.Common.Models.Configuration;
using GaldaTro.Orilla.Tests.Common;
using GaldaTro.Orilla.Vessel.Server.Console.IoC;
using GaldaTro.Orilla.Vessel.Server.Handlers;
using Ninject;
using Xunit;

namespace GaldaTro.Orilla.Tests.Webmail
{
    /// <summary>
    /// The "VesselWebMailServer" as the console host binds it, on a free port of 127.0.0.1, with
    /// a static page and a PHP page (run by php-cgi) in the web root.
    /// </summary>
    public class WebMailServerTests
    {
        [Fact]
        public void ServesFilesAndPhpPagesUntilDisabled()
        {
            DataRoot.Ensure();

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var tenant = new OrillaVesselServerConfigurationTenant { TenantUid = 9, Enabled = true };
            tenant.ServerSettings.VesselServer.WebServer.Port = (uint)port;
            tenant.ServerSettings.VesselServer.WebServer.Enabled = true;
            tenant.ServerSettings.VesselServer.ImapServer.Port = 1143;
            var configuration = new OrillaVesselServerConfiguration { Tenant = tenant };
            configuration.Save();

            string webRoot = Path.Combine(Path.GetDirectoryName(typeof(VesselWebMailServer).Assembly.Location), "web", "root");
            Directory.CreateDirectory(webRoot);
            File.WriteAllText(Path.Combine(webRoot, "webmail-test.txt"), "static page");
            File.WriteAllText(Path.Combine(webRoot, "webmail-test.php"),
                "<?php if (!isset($_GET['user'])) { http_response_code(400); exit; } echo $_GET['user'], '@', getenv('IMAP_PORT');");

            using (var kernel = new ServiceKernel())
            {
                var server = kernel.Get<VesselWebMailServer>("VesselWebMailServer");
                server.Start();
                try
                {
                    string url = $"http://127.0.0.1:{port}/";
                    Assert.Equal("200 static page", Get(url + "webmail-test.txt"));
                    Assert.Equal("200 alice@1143", Get(url + "webmail-test.php?user=alice"));
                    Assert.Equal("400 ", Get(url + "webmail-test.php"));
                    Assert.Equal("404 ", Get(url + "missing.txt"));

                    // as the tray's settings update or a configuration download applies a change
                    tenant.ServerSettings.VesselServer.WebServer.Enabled = false;
                    kernel.Get<AutoLoadedOrillaVesselServerConfiguration>().Update(configuration);
                    Assert.True(SpinWait.SpinUntil(() => !IsListening(port), TimeSpan.FromSeconds(10)));
                }
                finally
                {
                    server.Stop();
                }
            }
        }

        /// <summary>
        /// "status body" of a GET.
        /// </summary>
        private static string Get(string url)
        {
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)WebRequest.Create(url).GetResponse();
            }
            catch (WebException e) when (e.Response is HttpWebResponse)
            {
                response = (HttpWebResponse)e.Response;
            }

            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return (int)response.StatusCode + " " + reader.ReadToEnd();
            }
        }

        private static bool IsListening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
