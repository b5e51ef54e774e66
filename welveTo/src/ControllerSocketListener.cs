/*
 * Accepts TCP connections on one IPv4 endpoint and hands each accepted socket to the subscribers
 * of NewConnectionEvent. Start binds and listens, then posts one asynchronous accept.
 * OnConnectRequest completes that accept, checks the remote address against BlockedIPs, raises the
 * event and then posts the next accept, so the listener keeps accepting one connection after
 * another. Close sets bShutDown before closing the socket so that the callback stops re-arming.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Utils;
using System.Linq;
using SimpleEventBroker;


namespace welveTo
{
    public class ControllerSocketListener : BaseDO, IListener
    {
        /// <summary>
        /// Matched by exact string comparison with the remote address text. A connection from one
        /// of these is closed without raising NewConnectionEvent.
        /// </summary>
        public static readonly string[] BlockedIPs = new[] { "13.64.128.11", "13.64.168.11", "13.64.88.11", "40.86.112.11", "40.86.40.11",
        "13.67.160.11", "13.95.160.11", "13.78.64.11", "40.69.0.11", "13.75.0.11"}; // ignore because of SocketErrors: No connection could be made because the target machine actively refused it 13.67.160.11:80

        [Publishes("NewClientConnection")]
        public event EventHandler<NewClientConnectionEventArgs> NewConnectionEvent;

        public ControllerSocketListener(ILogger log) : base(log) { }

        bool bShutDown = false;
        Socket listener;
        public void Start(IPAddress ipAddress, int port)
        {
            if (String.IsNullOrWhiteSpace(id))
                id = string.Format("{0}:{1}", ipAddress, port);

            log.Debug("Controller TCP Listener [{0}] Starting...", id);

            bShutDown = false;
            listener = new Socket(AddressFamily.InterNetwork,SocketType.Stream, ProtocolType.Tcp);
            try
            {
                listener.Bind(new IPEndPoint(ipAddress,port));
                listener.Listen(10);
            }
            catch
            {
                // A bind or listen failure, such as a port already in use, releases the socket
                // before the exception is rethrown, so a failed Start leaves no socket open.
                listener.Close();
                throw;
            }
            log.Info("Listening for socket [{0}] on {1}", id, ipAddress == IPAddress.Any ? string.Format("port {0}", port) : string.Format("{0}:{1}", ipAddress, port));
            listener.BeginAccept(new AsyncCallback(OnConnectRequest), listener);
            log.Info("Controller TCP Listener [{0}] Started.", id);
        }

        public void Close()
        {
            log.Debug("Controller TCP Listener [{0}] closing...", id);
            // Set before closing because closing completes the pending accept; OnConnectRequest
            // must see the flag and return rather than call BeginAccept on a closed socket.
            bShutDown = true;
            listener.Close();
            log.Info("Controller TCP Listener [{0}] closed.", id);
        }

        private void OnConnectRequest(IAsyncResult ar)
        {
            if (bShutDown) return;
            Socket incomingSocket = null;
            try
            {
                Socket listener = (Socket)ar.AsyncState;
                incomingSocket = listener.EndAccept(ar);
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset) // Server "Accepted" socket closed by client.
            {
                log.Error("Cannot accept connection : socket is closed by the other end!");
            }
            catch (SocketException ex) // https://msdn.microsoft.com/en-us/library/windows/desktop/ms740668(v=vs.85).aspx
            {
                log.Error(ex, "Failed to accept connection - {0}", ex.SocketErrorCode);
            }
            catch (Exception ex)
            {
                log.Error(ex, "Connect Request Exception.");
            }
            // Each accept failure above only logs and leaves incomingSocket null; the BeginAccept
            // at the end still runs, so one bad connection does not stop listening.
            if (incomingSocket != null)
            {
                var clientInfo = (IPEndPoint)incomingSocket.RemoteEndPoint;
                var incomingIP = clientInfo.Address.ToString();
                if (BlockedIPs.Any(addr => (addr == incomingIP)))
                {
                    log.Debug("Connection from {0}:{1} blocked.", incomingIP, clientInfo.Port);
                    incomingSocket.Close();
                    incomingSocket.Dispose();
                }
                else
                {
                    // After this the listener holds no reference to the socket; closing it is left
                    // to the event's handlers.
                    OnNewConnectionEvent(incomingSocket);
                }
            }

            listener.BeginAccept(new AsyncCallback(OnConnectRequest), listener);
        }

        protected virtual void OnNewConnectionEvent(Socket sock)
        {
            NewConnectionEvent?.Invoke(this, new NewClientConnectionEventArgs() { ClientSocket = sock });            
        }
    }
}
