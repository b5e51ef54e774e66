/*
 * Accepts terminal WebSocket connections, tracks each open session by an "ip:port" key, and turns
 * connects, incoming JSON messages and closes into published events. TerminalWebSocketListener
 * owns the server and the session table, and hands out TerminalWebSocketSession wrappers that
 * expose the remote IP, the port and a Send method. TerminalWebSocket wraps one such session as a
 * client connection, and it writes outgoing terminal messages to that session as JSON when an
 * OutMessageToClient event arrives. The connect and close callbacks and Close all touch the
 * session table under a lock on that table.
 */
using iChen.OpenProtocol;
using SimpleEventBroker;
using SuperSocket.SocketBase;
using SuperWebSocket;
using SuperWebSocket.Protocol;
using System;
using System.Collections.Generic;
using System.Net;
using Utils;

namespace welveTo
{
  /// <summary>
  /// 終端機網路連線(WebSocket版)
  /// </summary>
  public class TerminalWebSocket : BaseDO, IClientConnection, Utils.IEventFilter, ISubscriber<SendMsgEventArgs>
  {
    protected IWebSocketSession websock { get; }

    public string IP { get; }
    public int Port { get; }

    /// <summary>
    /// The ID is the IP alone, set in the constructor, so it carries no port.
    /// </summary>
    public string ID { get { return (this.id); } }
    public string OrgId { get { return (null); } }

    public bool IsConnected { get { return (true); } }
    public bool IsSocketAlive { get; private set; } = false;

    public Utils.CLIENT_TYPE ClientType { get { return (Utils.CLIENT_TYPE.TERMINAL); } }

    public DateTime LastConnectionTime { get; }
    public DateTime LastDisconnectionTime { get; private set; }
    /// <summary>
    /// HandleReconnect carries this over from a replaced connection; nothing else in this class
    /// changes it.
    /// </summary>
    public int RetryCount { get; private set; } = 0;

    /// <summary>
    /// 建構式
    /// </summary>
    public TerminalWebSocket(ILogger log, IWebSocketSession session)
      : base(log)
    {
      websock = session;
      IsSocketAlive = true;

      IP = session.IP;
      Port = session.Port;

      this.id = IP;
    }

    /// <summary>
    /// 開啟連線
    /// </summary>
    public void Open() { IsSocketAlive = true; }

    /// <summary>
    /// 關閉連線
    /// </summary>
    public void Close()
    {
      // Only clears the flag so that later messages are not sent; the underlying session is not
      // closed here.
      IsSocketAlive = false;

      log.Info("Client WebSocket [{0}:{1}] Closed", IP, Port);
    }

    /// <summary>
    /// 嘗試重新連線
    /// </summary>
    /// <param name="oldSocket">舊的通道</param>
    public void HandleReconnect(IClientConnection oldSocket)
    {
      // The old connection is closed first, and then its disconnection time and retry count carry
      // over to this one.
      oldSocket.Close();

      LastDisconnectionTime = oldSocket.LastDisconnectionTime;
      RetryCount = oldSocket.RetryCount;
    }

    /// <summary>
    /// 處理終端機送來的訊息
    /// </summary>
    /// <param name="sender">起源</param>
    /// <param name="e">事件參數</param>
    [SubscribesTo("OutMessageToClient")]
    public void HandleEvent(object sender, SendMsgEventArgs e)
    {
      // Other SendMsgEventArgs types on this event are ignored.
      if (e is TerminalSendMsgEventArgs)
      {
        TerminalSendMsgEventArgs msg = (TerminalSendMsgEventArgs)e;

        try
        {
          // IsConnected is always true, so sending after Close stops only through IsSocketAlive.
          if (this.IsConnected && this.IsSocketAlive)
          {
            websock.Send(msg.Message.ToJSON());

            base.log.Debug("Message [{0}] sent.", msg.Message.GetType().Name);
          }
        }
        catch (Exception ex)
        {
          // A failed send is logged and not rethrown to the publisher.
          log.Error(ex, "Terminal [{0}:{1}] Send Msg to Client [Exception]", IP, Port);
        }
      }
    }
  }

  /// <summary>
  /// WebSocket Session
  /// </summary>
  public class TerminalWebSocketSession : IWebSocketSession
  {
    WebSocketSession session;

    /// <summary>
    /// IP位址
    /// </summary>
    public string IP { get; private set; }
    /// <summary>
    /// 埠號
    /// </summary>
    public int Port { get; private set; }

    /// <summary>
    /// 建構式
    /// </summary>
    /// <param name="session">基礎介面</param>
    public TerminalWebSocketSession(WebSocketSession session)
    {
      this.session = session;

      // The IP and port are captured at construction, so they stay readable after the socket
      // closes.
      IP = session.RemoteEndPoint.Address.ToString();
      Port = session.RemoteEndPoint.Port;
    }

    /// <summary>
    /// 是否還有連線？
    /// </summary>
    public bool IsConnected { get { return (session.Connected); } }

    /// <summary>
    /// 傳送訊息
    /// </summary>
    /// <param name="message">訊息</param>
    public void Send(string message) { session.Send(message); }
  }

  /// <summary>
  /// WebSocket 偵聽者
  /// </summary>
  public class TerminalWebSocketListener : BaseDO, IListener
  {
    /// <summary>
    /// Null until Start succeeds, and null again after Close or a failed start.
    /// </summary>
    private WebSocketServer wsServer = null;

    /// <summary>
    /// Holds open sessions keyed "ip:port". The connect and close callbacks write it and Close
    /// reads it, each time under a lock on this dictionary.
    /// </summary>
    private readonly IDictionary<string, WebSocketSession> wsSessions = new Dictionary<string, WebSocketSession>();

    /// <summary>
    /// 建構式
    /// </summary>
    /// <param name="log">記錄器</param>
    public TerminalWebSocketListener(ILogger log) : base(log) { }

    /// <summary>
    /// 啟動偵聽程式
    /// </summary>
    /// <param name="ipAddress">偵聽的IP位址</param>
    /// <param name="port">偵聽的通訊埠</param>
    public void Start(IPAddress ipAddress, int port)
    {
      wsServer = new WebSocketServer();

      // If setup fails, no handlers are attached and the listener stays idle.
      if (!wsServer.Setup(ipAddress.ToString(), port))
      {
        log.Error("WebSocket setup failed!");

        wsServer = null;
        return;
      }

      // Handlers are attached before Start, so a session that connects at once still raises its
      // events.
      wsServer.NewMessageReceived += WsServer_NewMessageReceived;
      wsServer.NewSessionConnected += WsServer_NewSessionConnected;
      wsServer.SessionClosed += WsServer_SessionClosed;

      if (!wsServer.Start())
      {
        log.Error("Web Socket failed to start!");

        // A server that was set up but did not start is disposed before it is dropped.
        wsServer.Dispose();
        wsServer = null;
        return;
      }

      log.Info("WebSocket server started successfully on port {0}.", port);
    }

    /// <summary>
    /// 關閉偵聽程式
    /// </summary>
    public void Close()
    {
      // Tracked sessions are closed with ServerShutdown before the server is stopped. The
      // sessions are locked because connect and close callbacks run on other threads.
      lock (wsSessions)
        foreach (KeyValuePair<string, WebSocketSession> kv in wsSessions)
          if (kv.Value.Connected) kv.Value.Close(CloseReason.ServerShutdown);

      // The field is null when Start failed or Close already ran, so the stop-and-dispose step is
      // skipped in those cases.
      if (wsServer != null)
      {
        wsServer.Stop();
        wsServer.Dispose();
        wsServer = null;
      }

      log.Info("WebSocket server successfully stopped.");
    }

    private void WsServer_NewSessionConnected(WebSocketSession session)
    {
      string ip = session.RemoteEndPoint.Address.ToString();
      int port = session.RemoteEndPoint.Port;
      // For example, a client at port 50123 gives a key ending in ":50123", and a new session with
      // the same key replaces the old entry.
      string key = ip + ":" + port.ToString();

      lock (wsSessions)
        wsSessions[key] = session;

      log.Info("New WebSocket Session from {0}:{1} Connected.", ip, port);

      OnNewWebSocketConnectionEvent(new TerminalWebSocketSession(session));
    }

    private void WsServer_NewMessageReceived(WebSocketSession session, string message)
    {
      try
      {
        string ip = session.RemoteEndPoint.Address.ToString();
        int port = session.RemoteEndPoint.Port;

        log.Debug("New WebSocket Message Received from {0}:{1}", ip, port);
        log.Debug("New WebSocket Message Data : {0}", message);

        // A message that fails to parse throws into the catch below, where it is logged and
        // dropped, and no event is raised.
        OnTerminalWebSocketRecvMsgEvent(Message.ParseJSON(message), ip, port, Utils.CLIENT_TYPE.TERMINAL);
      }
      catch (Exception ex)
      {
        log.Error(ex, "WebSocket Message Error.");
      }
    }

    private void WsServer_SessionClosed(WebSocketSession session, CloseReason value)
    {
      string ip = session.RemoteEndPoint.Address.ToString();
      int port = session.RemoteEndPoint.Port;
      string key = ip + ":" + port.ToString();

      lock (wsSessions)
      {
        // Only a tracked session raises a disconnect, so a second close for the same key raises
        // none.
        if (wsSessions.ContainsKey(key))
        {
          log.Info("WebSocket Session from {0}:{1} closed.", ip, port);

          wsSessions.Remove(key);

          // A new wrapper is built here rather than reusing the one passed on connect, so
          // subscribers must match sessions by IP and port, not by reference.
          OnWebSocketDisconnectEvent(new TerminalWebSocketSession(session));
        }
      }
    }

    /// <summary>
    /// 成功收到終端機封包的事件
    /// </summary>
    [Publishes("TerminalWebSocketRecvMsg")]
    public event EventHandler<TerminalWebSocketRecvMsgEventArgs> TerminalWebSocketRecvMsgEvent;
    /// <summary>
    /// 成功收到終端機封包的事件
    /// </summary>
    /// <param name="message">訊息</param>
    /// <param name="ip">終端機的IP搭配埠號</param>
    protected virtual void OnTerminalWebSocketRecvMsgEvent(Message message, string ip, int port, Utils.CLIENT_TYPE clientType)
    {
      log.Debug("WebSocket received command [{0}]", message.TypeName);

      // Priority is copied from the parsed message, and the filter is built from the same IP, port
      // and client type.
      TerminalWebSocketRecvMsgEvent?.Invoke(this, new TerminalWebSocketRecvMsgEventArgs()
      {
        Message = message,
        IP = ip,
        Port = port,
        Priority = message.Priority,
        ClientType = clientType,

        Filter = FilterBuilder.BuildFilter(ip, port, clientType),
      });
    }

    /// <summary>
    /// 有新的WebSocket連線的事件
    /// </summary>
    [Publishes("NewWebSocketConnection")]
    public event EventHandler<NewWebSocketConnectionEventArgs> NewWebSocketConnectionEvent;
    /// <summary>
    /// 有新的WebSocket連線
    /// </summary>
    /// <param name="session">Session</param>
    protected virtual void OnNewWebSocketConnectionEvent(IWebSocketSession session) { NewWebSocketConnectionEvent?.Invoke(this, new NewWebSocketConnectionEventArgs() { WebSocketSession = session }); }

    /// <summary>
    /// 有WebSocket斷線的事件
    /// </summary>
    [Publishes("WebSocketDisconnect")]
    public event EventHandler<WebSocketDisconnectEventArgs> WebSocketDisconnectEvent;
    /// <summary>
    /// 有WebSocket斷線
    /// </summary>
    /// <param name="session">Session</param>
    protected virtual void OnWebSocketDisconnectEvent(IWebSocketSession session) { WebSocketDisconnectEvent?.Invoke(this, new WebSocketDisconnectEventArgs() { WebSocketSession = session }); }
  }
};
