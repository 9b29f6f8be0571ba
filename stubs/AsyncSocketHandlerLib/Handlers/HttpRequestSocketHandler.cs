// Part of the working replacement of the maker's socket-server library: a handler for plain HTTP/1.x requests.

using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using AsyncSocketHandlerLib.Arguments;
using AsyncSocketHandlerLib.Logging;
using FrameworkClasses.Configuration;
using FrameworkClasses.MemoryManagement;
using Ninject;

namespace AsyncSocketHandlerLib.Handlers
{
    /// <summary>
    /// Reads one HTTP/1.x request head, answers it through <see cref="HandleRequest"/> and closes
    /// the connection. Without an override every request is answered with 404 Not Found; a head
    /// larger than the receive buffer size gets 431.
    /// </summary>
    public class HttpRequestSocketHandler : SocketHandlerBase
    {
        private readonly StringBuilder _head = new StringBuilder();

        /// <summary>
        /// Create the handler.
        /// </summary>
        /// <param name="kernel">The kernel the buffers come from.</param>
        /// <param name="memoryConfiguration">The buffer sizes.</param>
        /// <param name="memoryManager">The memory manager.</param>
        /// <param name="serviceName">The name of the service.</param>
        /// <param name="logger">The logger.</param>
        /// <param name="pool">The pool the handler belongs to, or null.</param>
        [Inject]
        public HttpRequestSocketHandler(IKernel kernel, IMemoryManagerConfiguration memoryConfiguration, IServiceMemoryManager memoryManager, string serviceName, IServiceLogger logger, object pool = null)
            : base(kernel, memoryConfiguration, memoryManager, serviceName, logger, pool)
        {
        }

        /// <summary>
        /// Subscribes the request steps.
        /// </summary>
        protected override void SetupHandlers()
        {
            this.OnHandleInitialize += this.HttpRequestSocketHandler_OnHandleInitialize;
            this.OnHandleReceive += this.HttpRequestSocketHandler_OnHandleReceive;
            this.OnHandleSend += this.HttpRequestSocketHandler_OnHandleSend;
            this.OnHandleReset += (sender, e) => this._head.Clear();
        }

        /// <summary>
        /// Answers a request by adding a whole response to <paramref name="response"/>.
        /// </summary>
        /// <param name="method">The request method.</param>
        /// <param name="target">The request target.</param>
        /// <param name="headers">The request headers; names compare without case.</param>
        /// <param name="response">Where the response bytes go.</param>
        protected virtual void HandleRequest(string method, string target, IDictionary<string, string> headers, FrameworkClasses.Buffers.DynamicBuffer response)
        {
            AddResponse(response, HttpStatusCode.NotFound, "Not Found");
        }

        /// <summary>
        /// Adds a plain text response that closes the connection.
        /// </summary>
        /// <param name="response">Where the response bytes go.</param>
        /// <param name="status">The status code.</param>
        /// <param name="reason">The reason phrase, also sent as the body.</param>
        protected static void AddResponse(FrameworkClasses.Buffers.DynamicBuffer response, HttpStatusCode status, string reason)
        {
            var body = Encoding.ASCII.GetBytes(reason + "\r\n");
            response.Add(Encoding.ASCII.GetBytes($"HTTP/1.1 {(int)status} {reason}\r\nContent-Type: text/plain\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            response.Add(body);
        }

        private void HttpRequestSocketHandler_OnHandleInitialize(object sender, HandleSocketBEventArgs e)
        {
            this.SetCurrentStageTimeoutSeconds(30);
            this.SetActivityTimestamp();
            this._head.Clear();
            e.NextAction = NextRequestedHandlerAction.Receive;
            e.Count = this.MemoryConfiguration.ReceiveBufferSize;
        }

        private void HttpRequestSocketHandler_OnHandleReceive(object sender, HandleSocketBEventArgs e)
        {
            this.SetActivityTimestamp();
            var received = new byte[e.RxBuffer.Count];
            e.RxBuffer.Remove(received, 0, received.Length);
            this._head.Append(Encoding.ASCII.GetString(received));

            var text = this._head.ToString();
            var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end < 0)
            {
                if (text.Length > this.MemoryConfiguration.ReceiveBufferSize)
                {
                    AddResponse(e.TxBuffer, (HttpStatusCode)431, "Request Header Fields Too Large");
                    e.NextAction = NextRequestedHandlerAction.Send;
                }

                return;
            }

            var lines = text.Substring(0, end).Split(new[] { "\r\n" }, StringSplitOptions.None);
            var requestLine = lines[0].Split(' ');
            if (requestLine.Length != 3 || !requestLine[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
            {
                AddResponse(e.TxBuffer, HttpStatusCode.BadRequest, "Bad Request");
                e.NextAction = NextRequestedHandlerAction.Send;
                return;
            }

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 1; i < lines.Length; i++)
            {
                var colon = lines[i].IndexOf(':');
                if (colon > 0)
                {
                    headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
                }
            }

            this.Logger.LogHandlerFlowMessage(this, lines[0]);
            this.HandleRequest(requestLine[0], requestLine[1], headers, e.TxBuffer);
            e.NextAction = NextRequestedHandlerAction.Send;
        }

        private void HttpRequestSocketHandler_OnHandleSend(object sender, HandleSocketBEventArgs e)
        {
            e.NextAction = NextRequestedHandlerAction.Disconnect;
        }
    }
}
