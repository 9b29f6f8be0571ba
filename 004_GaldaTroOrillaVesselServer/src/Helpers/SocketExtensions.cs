using AsyncSocketHandlerLib.Handlers;
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace GaldaTro.Orilla.Vessel.Server.Helpers
{
    //// BEGIN Helper classes specific to Web-server style socket connections

    /// <summary>
    /// WebSocket extension methods to have protocol handling in a seperate class.
    /// </summary>
    internal static class SocketExtensions
    {
        /// <summary>
        /// Sets keep-alive options for underlying TCP tarnsport.
        /// Accepts timout values in milliseconds.
        /// </summary>
        /// <param name="socket">Socket instance.</param>
        /// <param name="keepaliveTime">Idle time timout in milliseconds.</param>
        /// <param name="keepaliveInterval">Keep-alive interval in milliseconds.</param>
        public static void SetTcpKeepAlive(this Socket socket, uint keepaliveTime, uint keepaliveInterval)
        {
            /* the native structure
            struct tcp_keepalive {
            ULONG onoff;
            ULONG keepalivetime;
            ULONG keepaliveinterval;
            };
            */

            uint dummy = 0; //lenth = 0
            // The buffer is three 4-byte unsigned values, 12 bytes in total, matching the native
            // tcp_keepalive layout in the comment above.
            byte[] inOptionValues = new byte[System.Runtime.InteropServices.Marshal.SizeOf(dummy) * 3]; // 4 * 3 = 12

            // Each value is written in the machine's byte order at offsets 0, 4 and 8.
            BitConverter.GetBytes(keepaliveTime).CopyTo(inOptionValues, 0);
            BitConverter.GetBytes(keepaliveTime).CopyTo(inOptionValues, Marshal.SizeOf(dummy));
            BitConverter.GetBytes(keepaliveInterval).CopyTo(inOptionValues, Marshal.SizeOf(dummy) * 2);

            // KeepAliveValues applies to this socket only and does not change the system-wide
            // defaults.
            socket.IOControl(IOControlCode.KeepAliveValues, inOptionValues, null);
        }
    }

    /// <summary>
    /// Stores the protocol handler for a connection in the event args UserToken.
    /// </summary>
    internal static class SocketAsyncEventArgsExtensions
    {
        /// <summary>
        /// Returns null for null args. The cast throws if UserToken holds anything other than a
        /// SocketHandlerBase.
        /// </summary>
        public static SocketHandlerBase Handler(this SocketAsyncEventArgs saea)
        {
            if (saea == null)
                return null;
            lock (saea)
            {
                return ((SocketHandlerBase)saea.UserToken);
            }
        }
        public static void SetHandler(this SocketAsyncEventArgs saea, SocketHandlerBase handler)
        {
            saea.UserToken = handler;   //WEB or other protocol handler, must be set to access extended Headers() if WS.
        }
    }

}
