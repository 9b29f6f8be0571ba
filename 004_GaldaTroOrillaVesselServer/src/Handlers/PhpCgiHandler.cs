using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using AsyncSocketHandlerLib.Logging;

namespace GaldaTro.Orilla.Vessel.Server.Handlers
{
    /// <summary>
    /// Runs each PHP page in its own php-cgi process (CGI/1.1): the request goes in as environment
    /// variables and standard input, the CGI headers and the page come back on standard output.
    /// </summary>
    internal class PhpCgiHandler : PhpInterface
    {
        private IServiceLogger _logger;
        private PHPInfo _phpInfo;

        /// <summary>
        /// The name of the handler, shown in the log.
        /// </summary>
        public string Name => "php-cgi";

        /// <summary>
        /// Returns false when php-cgi is not found where PHPInfo points.
        /// </summary>
        public bool Start(IServiceLogger logger, PHPInfo phpInfo)
        {
            this._logger = logger;
            this._phpInfo = phpInfo;
            return File.Exists(phpInfo.phpCGIPath);
        }

        /// <summary>
        /// Runs the script at fullPath (a file below the web root) and writes its answer to the
        /// response, which is closed afterwards.
        /// </summary>
        public void HandlePhp(string RawUrl, string Referrer, HttpListenerContext context, string fullPath)
        {
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            string scriptFileName = fullPath.Replace('\\', Path.DirectorySeparatorChar);
            int queryStart = RawUrl.IndexOf('?');

            // The body is read first so that a chunked request gets a CONTENT_LENGTH as well.
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);

            var startInfo = new ProcessStartInfo(this._phpInfo.phpCGIPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(scriptFileName),
            };

            IDictionary<string, string> environment = startInfo.Environment;
            foreach (string name in request.Headers.AllKeys)
            {
                environment["HTTP_" + name.ToUpperInvariant().Replace('-', '_')] = request.Headers[name];
            }

            environment["GATEWAY_INTERFACE"] = "CGI/1.1";
            environment["SERVER_PROTOCOL"] = "HTTP/" + request.ProtocolVersion;
            environment["SERVER_NAME"] = request.Url.Host;
            environment["SERVER_PORT"] = request.LocalEndPoint.Port.ToString();
            environment["REQUEST_METHOD"] = request.HttpMethod;
            environment["REQUEST_URI"] = RawUrl;
            environment["QUERY_STRING"] = queryStart < 0 ? "" : RawUrl.Substring(queryStart + 1);
            environment["SCRIPT_NAME"] = "/" + fullPath.Substring(this._phpInfo.htmlRoot.Length).Replace('\\', '/');
            environment["SCRIPT_FILENAME"] = scriptFileName;
            environment["DOCUMENT_ROOT"] = this._phpInfo.htmlRoot.Replace('\\', Path.DirectorySeparatorChar);
            environment["REMOTE_ADDR"] = request.RemoteEndPoint.Address.ToString();
            environment["REMOTE_PORT"] = request.RemoteEndPoint.Port.ToString();
            environment["CONTENT_TYPE"] = request.ContentType ?? "";
            environment["CONTENT_LENGTH"] = body.Length.ToString();
            // php-cgi refuses to run a script unless a web server says it redirected the request.
            environment["REDIRECT_STATUS"] = "200";
            environment["IMAP_PORT"] = this._phpInfo.imapPort.ToString();
            environment["SMTP_PORT"] = this._phpInfo.smtpPort.ToString();
            SetWhenKnown(environment, "SystemRoot", this._phpInfo.WindowsDirectory);
            SetWhenKnown(environment, "WINDIR", this._phpInfo.WindowsDirectory);
            SetWhenKnown(environment, "SystemDrive", this._phpInfo.SystemDrive);
            SetWhenKnown(environment, "TEMP", this._phpInfo.TempDirectory);
            SetWhenKnown(environment, "TMP", this._phpInfo.TempDirectory);

            var output = new MemoryStream();
            using (Process process = new Process { StartInfo = startInfo })
            {
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        this._logger.LogThreadInfoMessage($"WebMail | php-cgi {RawUrl}: {e.Data}");
                };
                process.Start();
                process.BeginErrorReadLine();
                body.WriteTo(process.StandardInput.BaseStream);
                process.StandardInput.Close();
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
            }

            byte[] data = output.ToArray();
            int bodyStart = WriteHeaders(data, response);
            response.ContentLength64 = data.Length - bodyStart;
            response.OutputStream.Write(data, bodyStart, data.Length - bodyStart);
            response.Close();
        }

        /// <summary>
        /// Nothing runs between requests.
        /// </summary>
        public void Stop()
        {
        }

        private static void SetWhenKnown(IDictionary<string, string> environment, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
                environment[name] = value;
        }

        /// <summary>
        /// Copies the CGI headers (up to the first empty line) to the response, the Status header
        /// as the status code; returns where the page starts.
        /// </summary>
        private static int WriteHeaders(byte[] data, HttpListenerResponse response)
        {
            int headerEnd = 0;
            int bodyStart = data.Length;
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == '\n' && i + 1 < data.Length && (data[i + 1] == '\n' || (data[i + 1] == '\r' && i + 2 < data.Length && data[i + 2] == '\n')))
                {
                    headerEnd = i;
                    bodyStart = i + (data[i + 1] == '\n' ? 2 : 3);
                    break;
                }
            }

            foreach (string line in Encoding.UTF8.GetString(data, 0, headerEnd).Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0)
                    continue;

                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                switch (name.ToLowerInvariant())
                {
                    case "status":
                        response.StatusCode = PHPInfo.StatuscodeFromStatus(value);
                        if (value.Length > 4)
                            response.StatusDescription = value.Substring(4);
                        break;
                    case "content-type":
                        response.ContentType = value;
                        break;
                    case "content-length":
                    case "transfer-encoding":
                        // The length is set from the page itself.
                        break;
                    default:
                        response.AppendHeader(name, value);
                        break;
                }
            }

            return bodyStart;
        }
    }
}
