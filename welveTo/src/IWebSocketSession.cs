/*
 * Declares a session that sends string messages and reports whether it is connected, with its IP
 * and port.
 */
namespace welveTo {
    public interface IWebSocketSession {
        void Send(string message);
        bool IsConnected { get; }
        string IP { get; }
        int Port { get; }
    }
}
