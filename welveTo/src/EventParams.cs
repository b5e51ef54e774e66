/*
 * Event argument types passed with the events exchanged between socket handlers, the core and
 * terminals. Receive args carry what a client sent together with its IP, port, client type and
 * priority. Send args carry what to deliver and to which client. ControllerSocket raises
 * ControllerSocketRecvMsgEventArgs and ClientDisconnectEventArgs and consumes
 * ControllerSendMsgEventArgs.
 */
using System;
using System.Net.Sockets;
using Utils;
using iChen.OpenProtocol;
using System.Collections.Generic;

namespace welveTo
{
    #region core event params
    public class NewClientConnectionEventArgs : BaseEventArgs
    {
        public Socket ClientSocket { get; set; }
    }
    #endregion

    #region controller event params

    public class UpdateControllerEventArgs : BaseEventArgs
    {
        public ControllerInfo Controller { get; set; }

        public string Field { get; set; }
    }

    /// <summary>
    /// Shared base for the controller update args below, which all carry a SerialId.
    /// </summary>
    public abstract class ControllerEventArgs : BaseEventArgs
    {
        public uint SerialId { get; set; }
    }

    public class UpdateControllerSettingEventArgs : ControllerEventArgs
    {
        public string Field { get; set; }
        public double Value { get; set; }
    }

    public class ControllerAlarmEventArgs : ControllerEventArgs
    {
        public string Alarm { get; set; }
        public bool State { get; set; }
    }

    public class ControllerCycleDataEventArgs : ControllerEventArgs
    {
        public IReadOnlyDictionary<string, double> Data { get; set; }
    }

    #endregion

    #region client event params
    public class NewWebSocketConnectionEventArgs : BaseEventArgs
    {
        public IWebSocketSession WebSocketSession { get; set; }
    }

    public class WebSocketDisconnectEventArgs : BaseEventArgs
    {
        public IWebSocketSession WebSocketSession { get; set; }
    }

    public class NewOpcUaConnectionEventArgs : BaseEventArgs
    {
        public IOpcUaSession OpcUaSession { get; set; }
    }

    public class OpcUaDisconnectEventArgs : BaseEventArgs
    {
        public IOpcUaSession OpcUaSession { get; set; }
    }

    public class ClientTimeoutEventArgs : BaseEventArgs
    {
        public CLIENT_TYPE ClientType { get; set; }
        public string IP { get; set; }
        public int Port { get; set; }
    }

    /// <summary>
    /// Has no fields; ControllerSocket raises it with itself as the sender, so the sender tells
    /// handlers which connection closed.
    /// </summary>
    public class ClientDisconnectEventArgs : BaseEventArgs
    {
    }
    #endregion

    #region RecvMsg event params
    /// <summary>
    /// Common class for receiving message from client
    /// </summary>
    public class RecvMsgEventArgs : BaseEventArgs
    {
        public CLIENT_TYPE ClientType { get; set; }
        public string IP { get; set; }
        public int Port { get; set; }
        public int Priority { get; set; }
    }

    /// <summary>
    /// ControllerSocket sent message class
    /// </summary>
    public class ControllerSocketRecvMsgEventArgs : RecvMsgEventArgs
    {
        public IMsgHeader Header { get; set; }
        /// <summary>
        /// As raised by ControllerSocket, this is null for header-only messages and otherwise holds
        /// the decoded body with its trailing padding removed.
        /// </summary>
        public byte[] Data { get; set; }
        /// <summary>
        /// ControllerSocket always sets this to UNKNOWN.
        /// </summary>
        public CONTROLLERTYPE ControllerType { get; set; }
    }

    /// <summary>
    /// Terminal sent message class
    /// </summary>
    public class TerminalWebSocketRecvMsgEventArgs : RecvMsgEventArgs
    {
        public Message Message { get; set; }
    }
    #endregion

    #region SendMsg event params
    /// <summary>
    /// common class for sending message to client
    /// </summary>
    public class SendMsgEventArgs : BaseEventArgs
    {
        public CLIENT_TYPE ClientType { get; set; }
        public string IP { get; set; }
        public int Port { get; set; }
        public int Priority { get; set; }

        /// <summary>
        /// Formats as "ClientType @ IP:Port".
        /// </summary>
        public override string ToString() => string.Format("{0} @ {1}:{2}", ClientType, IP, Port);

        public bool ToInQueue { get; set; } = false;
    }

    /// <summary>
    /// ControllerSocket send message class
    /// </summary>
    public class ControllerSendMsgEventArgs : SendMsgEventArgs
    {
        /// <summary>
        /// ControllerSocket.HandleEvent changes this header in place: it sets SenderIP, the message
        /// time, Offset and a padded MsgLen.
        /// </summary>
        public IMsgHeader Header { get; set; }
        public byte[] Data { get; set; }
        public CONTROLLERTYPE ControllerType { get; set; }

        /// <summary>
        /// Names the S2C command in Header, so Header must be set before this is called.
        /// </summary>
        public override string ToString() => ((MSGCOMMAND_S2C)Header.CommandID).ToString();

        /// <summary>
        /// Defaults to the local UTC offset at the moment the args object is created; HandleEvent
        /// passes it to SetMessageTime.
        /// </summary>
        public TimeSpan TimeZoneOffset { get; set; } = DateTimeOffset.Now.Offset;
    }

    /// <summary>
    /// Terminal send message class
    /// </summary>
    public class TerminalSendMsgEventArgs : SendMsgEventArgs
    {
        public Message Message { get; set; }
        public ITerminal Sender { get; set; }

        public override string ToString() => Message.TypeName;
    }
    #endregion

    #region SeverTimerEvent
    public class ServerTimerEventArgs : BaseEventArgs
    {
    }
    #endregion

}
