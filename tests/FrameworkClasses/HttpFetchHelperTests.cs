using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using FrameworkClasses.Helpers;
using Xunit;

namespace GaldaTro.Orilla.Tests.FrameworkClasses
{
    /// <summary>
    /// REST calls of the configuration, limits and certificate downloads against an HTTP listener
    /// on 127.0.0.1 that checks basic credentials.
    /// </summary>
    public class HttpFetchHelperTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _baseUrl;

        public class Reply
        {
            public string Echo { get; set; }
        }

        public HttpFetchHelperTests()
        {
            this._baseUrl = $"http://127.0.0.1:{FreePort()}/";
            this._listener.Prefixes.Add(this._baseUrl);
            this._listener.Start();
            Task.Run(() => this.Serve());
        }

        public void Dispose()
        {
            this._listener.Close();
        }

        [Fact]
        public void PostsWithBasicCredentialsAndReadsJsonOrBinary()
        {
            byte[] body = Encoding.UTF8.GetBytes("{\"imports\":[]}");
            Reply reply = HttpFetchHelper.StreamPostRestCall<Reply>(out Exception exception, out bool successful, out int status, out DateTime serverTime,
                uri: new Uri(this._baseUrl + "clientsettings"), postDataLength: body.Length, contentType: "application/json",
                timeout: TimeSpan.FromSeconds(10), readWriteTimeout: TimeSpan.FromSeconds(10), postDataProvider: stream => stream.Write(body, 0, body.Length),
                username: "vessel", password: "secret", agent: "test");
            Assert.True(successful, exception?.ToString());
            Assert.Equal(200, status);
            Assert.Equal("{\"imports\":[]}", reply.Echo);
            Assert.True(Math.Abs((DateTime.UtcNow - serverTime).TotalMinutes) < 5);

            byte[] certificate = HttpFetchHelper.PostContentBinary(this._baseUrl + "certificate", true, out string mediaType, out status,
                TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10), "vessel", "secret");
            Assert.Equal(200, status);
            Assert.Equal("application/x-pkcs12", mediaType);
            Assert.Equal(new byte[] { 1, 2, 3 }, certificate);
        }

        [Fact]
        public void ReportsRefusedCredentialsAndUnreachableServers()
        {
            Reply reply = HttpFetchHelper.StreamPostRestCall<Reply>(out Exception exception, out bool successful, out int status, out _,
                new Uri(this._baseUrl + "limits"), 0, "application/json", TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10), stream => { }, "vessel", "wrong");
            Assert.False(successful);
            Assert.Null(reply);
            Assert.Equal(403, status);
            Assert.NotNull(exception);

            HttpFetchHelper.StreamPostRestCall<Reply>(out exception, out successful, out status, out _,
                new Uri($"http://127.0.0.1:{FreePort()}/limits"), 0, "application/json", TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10), stream => { }, "vessel", "secret");
            Assert.False(successful);
            Assert.Equal(-1, status);
            Assert.NotNull(exception);
        }

        private void Serve()
        {
            while (this._listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = this._listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                bool authorized = context.Request.Headers["Authorization"] == "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("vessel:secret"));
                byte[] content = context.Request.Url.AbsolutePath == "/certificate" ? new byte[] { 1, 2, 3 } : Encoding.UTF8.GetBytes(new Reply { Echo = body }.ToJson());
                context.Response.StatusCode = authorized ? 200 : 403;
                context.Response.ContentType = context.Request.Url.AbsolutePath == "/certificate" ? "application/x-pkcs12" : "application/json";
                context.Response.OutputStream.Write(content, 0, content.Length);
                context.Response.Close();
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
