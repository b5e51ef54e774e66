// Stand-in for the SuperWebSocket library, which can't be had: a WebSocket server on one address
// and port, accepting any path. The work is done by deniszykov.WebSocketListener (namespace
// vtortola.WebSockets); this only turns its accept and read loops into the three events welveTo uses.

using SuperSocket.SocketBase;
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using vtortola.WebSockets;
using vtortola.WebSockets.Rfc6455;

namespace SuperWebSocket
{
    public class WebSocketServer : IDisposable
    {
        private WebSocketListener listener;
        private CancellationTokenSource stopping;
        private Task acceptLoop;
        private readonly ConcurrentDictionary<WebSocketSession, bool> sessions = new ConcurrentDictionary<WebSocketSession, bool>();

        /// <summary>Raised on an IO thread when a client has connected, before any of its messages.</summary>
        public event Action<WebSocketSession> NewSessionConnected;

        /// <summary>Raised on an IO thread for each text message; one client's messages come in order.</summary>
        public event Action<WebSocketSession, string> NewMessageReceived;

        /// <summary>Raised once per session when its connection has ended.</summary>
        public event Action<WebSocketSession, CloseReason> SessionClosed;

        /// <summary>
        /// Prepares a listener on the address ("0.0.0.0" for all interfaces) at the port. Returns
        /// false if it cannot be made.
        /// </summary>
        public bool Setup(string ip, int port)
        {
            try
            {
                WebSocketListenerOptions options = new WebSocketListenerOptions();
                options.Standards.RegisterRfc6455(_ => { });

                listener = new WebSocketListener(new IPEndPoint(IPAddress.Parse(ip), port), options);
                return true;
            }
            catch (Exception)
            {
                listener = null;
                return false;
            }
        }

        /// <summary>
        /// Starts listening and accepting. Returns false if Setup was not done or the port cannot be
        /// bound.
        /// </summary>
        public bool Start()
        {
            if (listener == null || acceptLoop != null)
                return false;

            try
            {
                listener.StartAsync().GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                return false;
            }

            stopping = new CancellationTokenSource();
            acceptLoop = Task.Run(() => AcceptLoopAsync(stopping.Token));
            return true;
        }

        /// <summary>
        /// Stops accepting and closes every open session with ServerShutdown.
        /// </summary>
        public void Stop()
        {
            if (acceptLoop == null)
                return;

            stopping.Cancel();

            try
            {
                listener.StopAsync().Wait(TimeSpan.FromSeconds(5));
                acceptLoop.Wait(TimeSpan.FromSeconds(5));
            }
            catch (Exception)
            {
                // Stopping goes on regardless.
            }

            acceptLoop = null;

            foreach (WebSocketSession session in sessions.Keys)
                session.Close(CloseReason.ServerShutdown);
        }

        public void Dispose()
        {
            Stop();

            listener?.Dispose();
            listener = null;
        }

        private async Task AcceptLoopAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                WebSocket socket;

                try
                {
                    socket = await listener.AcceptWebSocketAsync(token).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Cancelled by Stop, or a failed handshake; the listener keeps going in the
                    // second case.
                    if (token.IsCancellationRequested)
                        return;
                    continue;
                }

                if (socket == null)
                    continue;

                // Each client is served on its own task, so a slow handler holds up only that client.
                // Its read loop is not tied to the token; Stop closes open sessions itself.
                Task.Run(() => RunSessionAsync(new WebSocketSession(socket)));
            }
        }

        private async Task RunSessionAsync(WebSocketSession session)
        {
            sessions[session] = true;

            CloseReason reason;
            try
            {
                NewSessionConnected?.Invoke(session);

                reason = await session.RunAsync((s, text) => NewMessageReceived?.Invoke(s, text)).ConfigureAwait(false);
            }
            catch (Exception)
            {
                session.Close(CloseReason.Unknown);
                reason = CloseReason.Unknown;
            }

            sessions.TryRemove(session, out bool _);

            SessionClosed?.Invoke(session, reason);
        }
    }
}
