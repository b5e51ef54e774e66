// Stand-in for the SuperSocket library, which can't be had: only the close reasons that the
// WebSocket stand-in raises or that welveTo passes in.

namespace SuperSocket.SocketBase
{
    /// <summary>
    /// Why a session ended; given to WebSocketServer.SessionClosed.
    /// </summary>
    public enum CloseReason
    {
        /// <summary>The session ended for a reason not known here.</summary>
        Unknown,
        /// <summary>The client sent a close frame.</summary>
        ClientClosing,
        /// <summary>The server is shutting down (WebSocketServer.Stop, or passed to Close).</summary>
        ServerShutdown,
        /// <summary>Reading from or writing to the connection failed.</summary>
        SocketError,
    }
}
