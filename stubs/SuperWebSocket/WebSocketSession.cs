// Stand-in for the SuperWebSocket library, which can't be had: one client connection of
// WebSocketServer, wrapping a socket of deniszykov.WebSocketListener (namespace vtortola.WebSockets).

using SuperSocket.SocketBase;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using vtortola.WebSockets;

namespace SuperWebSocket
{
    public class WebSocketSession
    {
        private readonly WebSocket socket;
        private readonly object sendLock = new object();
        private int closeStarted;
        private CloseReason? closeReason;

        internal WebSocketSession(WebSocket socket)
        {
            this.socket = socket;

            // Read once, so the endpoint stays readable after the socket is disposed.
            RemoteEndPoint = socket.RemoteEndpoint as IPEndPoint;
        }

        public IPEndPoint RemoteEndPoint { get; }

        public bool Connected { get { return closeReason == null && socket.IsConnected; } }

        /// <summary>
        /// Sends one text message and waits until it is written. Calls from several threads are
        /// sent one after the other. Throws if the connection is closed or the write fails.
        /// </summary>
        public void Send(string message)
        {
            lock (sendLock)
            {
                socket.WriteStringAsync(message, CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Sends a close frame and drops the connection. WebSocketServer.SessionClosed is then
        /// raised once, with this reason.
        /// </summary>
        public void Close(CloseReason reason)
        {
            if (Interlocked.Exchange(ref closeStarted, 1) != 0)
                return;

            closeReason = reason;

            try
            {
                // Taking the send lock keeps the close frame from cutting into a message being sent.
                lock (sendLock)
                {
                    socket.CloseAsync().Wait(TimeSpan.FromSeconds(5));
                }
            }
            catch (Exception)
            {
                // The connection is going away anyway.
            }

            socket.Dispose();
        }

        /// <summary>
        /// Reads messages until the connection ends, raising the server's events; returns the reason
        /// it ended.
        /// </summary>
        internal async Task<CloseReason> RunAsync(Action<WebSocketSession, string> onText)
        {
            CloseReason reason = CloseReason.ClientClosing;

            try
            {
                while (socket.IsConnected)
                {
                    using (WebSocketMessageReadStream msg = await socket.ReadMessageAsync(CancellationToken.None).ConfigureAwait(false))
                    {
                        // null means the peer sent a close frame or the connection ended.
                        if (msg == null)
                            break;

                        if (msg.MessageType == WebSocketMessageType.Text)
                        {
                            string text;
                            using (StreamReader reader = new StreamReader(msg, new UTF8Encoding(false)))
                                text = await reader.ReadToEndAsync().ConfigureAwait(false);

                            onText(this, text);
                        }
                        else
                        {
                            // Binary messages are read and dropped.
                            await msg.CopyToAsync(Stream.Null).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (Exception)
            {
                reason = CloseReason.SocketError;
            }

            // If Close() was called, its reason wins; otherwise answer the peer's close and let go.
            if (closeReason == null)
            {
                closeReason = reason;
                Close(reason);
            }

            return closeReason.Value;
        }
    }
}
