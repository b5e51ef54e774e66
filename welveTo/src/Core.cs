/*
 * Runs the server: the constructor sets up the data store, analytics engine, web host and
 * services, and Run then starts the queue worker threads and the controller, terminal WebSocket
 * and optional OPC UA listeners. Connection events from the event broker register controller and
 * terminal connections in dictionaries keyed by "ip:port", and received and outgoing messages are
 * pushed onto priority queues. Worker threads poll these queues and raise broker events for each
 * message, except outgoing messages flagged ToInQueue, which are converted and put back on the in
 * queue. A one-second timer raises a tick event and periodically flushes the log. Run needs a
 * successful constructor, and Shutdown closes listeners and sockets, stops outbound work, briefly
 * drains the in queue, then stops inbound work.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using iChen.OpenProtocol;
using welveTo.Services;
using Unity;
using SimpleEventBroker;
using SuperWebSocket;
using Utils;

namespace welveTo
{
    /// <summary>
    /// Our core server class that controls the entire operation
    /// </summary>
    public class Core : BaseDO, ICore,
        ISubscriber<NewClientConnectionEventArgs>,
        ISubscriber<ClientDisconnectEventArgs>,
        ISubscriber<ControllerSocketRecvMsgEventArgs>,
        ISubscriber<SendMsgEventArgs>,
        ISubscriber<NewWebSocketConnectionEventArgs>,
        ISubscriber<TerminalWebSocketRecvMsgEventArgs>,
        ISubscriber<WebSocketDisconnectEventArgs>,
        ISubscriber<ClientTimeoutEventArgs>
    {
        #region Properties

        /// <summary>
        /// Our server's local IP
        /// </summary>
        public static string LocalIP { get; set; }

        /// <summary>
        /// The connected controllers
        /// </summary>
        public IReadOnlyCollection<IController> Controllers
        {
            // Exposes the values of the controller dictionary keyed by "ip:port";
            // OnOutMessageToClientEvent calls Any() on it to decide whether a controller-bound
            // message may be re-queued.
            get { return m_ControllersDict.Values as IReadOnlyCollection<IController>; }
        }

        /// <summary>
        /// The connected terminals
        /// </summary>
        public IReadOnlyCollection<ITerminal> Terminals
        {
            // Same as Controllers but for terminals; an empty collection makes
            // OnOutMessageToClientEvent drop terminal messages flagged ToInQueue.
            get { return m_TerminalsDict.Values as IReadOnlyCollection<ITerminal>; }
        }

        #endregion      

        #region Event Definitions

        /// <summary>
        /// Message(s) from client event to Server
        /// </summary>
        [SimpleEventBroker.Publishes("InMessageToClient")]
        public event EventHandler<RecvMsgEventArgs> InMessageToClientEvent;

        /// <summary>
        /// Message(s) from Server to controller event
        /// </summary>
        [SimpleEventBroker.Publishes("OutMessageToClient")]
        public event EventHandler<SendMsgEventArgs> OutMessageToClientEvent;

        /// <summary>
        /// Server Timer Event
        /// </summary>
        [SimpleEventBroker.Publishes("ServerTimerTick")]
        public event EventHandler<ServerTimerEventArgs> ServerTimerEvent;


        #endregion

        /// <summary>
        /// Broker used to unregister a controller, terminal or socket from all its subscriptions
        /// and publications when its connection goes away.
        /// </summary>
        private readonly SimpleEventBroker.EventBroker eventBroker;
        /// <summary>
        /// Holds both controller socket connections and terminal WebSocket connections under the
        /// same "ip:port" key format, so handlers check ClientType before treating an entry as
        /// their own kind.
        /// </summary>
        private readonly ConcurrentDictionary<string, IClientConnection> m_SocketsDict;
        /// <summary>
        /// Keyed by the same "ip:port" string as m_SocketsDict, so a connection and its controller
        /// are found and removed together.
        /// </summary>
        private readonly ConcurrentDictionary<string, IController> m_ControllersDict;
        /// <summary>
        /// Terminal objects keyed by "ip:port", paired with the terminal WebSocket connection
        /// stored under the same key in m_SocketsDict.
        /// </summary>
        private readonly ConcurrentDictionary<string, ITerminal> m_TerminalsDict;
        private readonly IConfig config;
        private readonly IUserService userService;
        /// <summary>
        /// Builds the connection object for a newly accepted controller socket; also used on
        /// reconnect to wrap the new socket.
        /// </summary>
        private readonly Func<System.Net.Sockets.Socket, IClientConnection> controllerSocketFactory;
        /// <summary>
        /// Builds the connection object for a terminal WebSocket session, both for a first
        /// connection and on reconnect.
        /// </summary>
        private readonly Func<IWebSocketSession, IClientConnection> terminalWebSocketFactory;
        private readonly Func<IListener> icsListenerFactory;
        private readonly Func<IListener> icsTerminalWsListenerFactory;
        private readonly Func<IListener> icsOpcUaListenerFactory;
        /// <summary>
        /// Plain dictionary filled by Run under the names "OpcUa", "Controller" and "TerminalWs"
        /// and enumerated by Shutdown to close each listener; a failed OPC UA start leaves its
        /// entry out, so Shutdown does not close it.
        /// </summary>
        private readonly IDictionary<string, IListener> m_ListenersDict = new Dictionary<string, IListener>();
        //-----------------------------------------------
        private readonly Func<string, int, IController> controllerFactory;
        /// <summary>
        /// Creates a terminal object from the remote IP and port; the result is initialized before
        /// its connection is opened.
        /// </summary>
        private readonly Func<string, int, ITerminal> terminalFactory;
        /// <summary>
        /// Inbound messages from controllers and terminals, plus outgoing messages re-routed back
        /// in; drained by the In# threads.
        /// </summary>
        private readonly IPriorityQueue<RecvMsgEventArgs> m_InQueue;
        /// <summary>
        /// Outgoing messages enqueued by the "ClientSendMsg" handler; drained by the Out# threads.
        /// </summary>
        private readonly IPriorityQueue<SendMsgEventArgs> m_OutQueue;
        /// <summary>
        /// Sized from config.InThread_Num in the constructor and filled in Run with the same count.
        /// </summary>
        private readonly Thread[] m_InQueueThreads;
        private readonly Thread[] m_OutQueueThreads;
        /// <summary>
        /// Fires every second from construction on; disposed in Shutdown.
        /// </summary>
        private readonly Timer m_ServerTimer;
        /// <summary>
        /// Task running the current tick's handlers; the callback checks it so ticks never overlap.
        /// </summary>
        private System.Threading.Tasks.Task m_ServerTimerEventTask;
        /// <summary>
        /// Loop flag for the In# threads; Shutdown clears it last, after the in queue has had time
        /// to drain.
        /// </summary>
        private bool m_ProcessInputs = true;
        /// <summary>
        /// Loop flag for the Out# threads; Shutdown clears it before closing sockets so no more
        /// messages are sent out.
        /// </summary>
        private bool m_ProcessOutputs = true;
        /// <summary>
        /// Adjusted only with Interlocked in the controller connect and disconnect handlers, since
        /// those can run concurrently.
        /// </summary>
        private int m_ActiveControllerCount = 0;
        /// <summary>
        /// Adjusted only with Interlocked in the terminal WebSocket connect and disconnect
        /// handlers.
        /// </summary>
        private int m_ActiveTerminalCount = 0;
        /// <summary>
        /// Counts timer ticks between log flushes; touched only by the timer callback.
        /// </summary>
        private int m_FlushLogsCounter = 0;
        /// <summary>
        /// Set true only at the end of a constructor that finished every step; Run refuses to start
        /// while it is false.
        /// </summary>
        private bool m_IsInitialized = false;
        private readonly IConfigService configService;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="container"></param>
        public Core(ILogger log, string id, IUnityContainer container, IConfig config,
            SimpleEventBroker.EventBroker eventBroker,
            Func<System.Net.Sockets.Socket, IClientConnection> controllerSocketFactory,
            Func<IWebSocketSession, IClientConnection> terminalWebSocketFactory,
            Func<IListener> icsListenerFactory,
            Func<IListener> icsTerminalWsListenerFactory,
            Func<IListener> icsOpcUaListenerFactory,
            Func<string, int, IController> controllerFactory,
            Func<string, int, ITerminal> terminalFactory,
            IPriorityQueue<RecvMsgEventArgs> inQueue,
            IPriorityQueue<SendMsgEventArgs> outQueue,
            IConfigService configService,
            IUserService userService) : base(log)
        {

            // Every initialization step sits in this try so that any failure leaves
            // m_IsInitialized false instead of throwing out of the constructor; Run then reports
            // the failure.
            try
            {
                log.Info($"iChen Server 4.0 (version {typeof(Core).Assembly.GetName().Version})");
                log.Info("Initializing iChen Server...");

                this.configService = configService;
                this.config = config;
                this.userService = userService;

                this.eventBroker = eventBroker;
                this.controllerSocketFactory = controllerSocketFactory;
                this.terminalWebSocketFactory = terminalWebSocketFactory;
                this.icsListenerFactory = icsListenerFactory;
                this.icsTerminalWsListenerFactory = icsTerminalWsListenerFactory;
                this.icsOpcUaListenerFactory = icsOpcUaListenerFactory;

                //--

                this.controllerFactory = controllerFactory;
                this.terminalFactory = terminalFactory;
                m_SocketsDict = new ConcurrentDictionary<string, IClientConnection>();
                m_ControllersDict = new ConcurrentDictionary<string, IController>();
                m_TerminalsDict = new ConcurrentDictionary<string, ITerminal>();

                m_InQueue = inQueue;
                m_OutQueue = outQueue;
                // Only the arrays are allocated here; the threads are created and started in Run.
                m_InQueueThreads = new Thread[config.InThread_Num];
                m_OutQueueThreads = new Thread[config.OutThread_Num];
                // The timer starts ticking here, first after one second and then every second,
                // whether or not the rest of initialization succeeds or Run is ever called.
                m_ServerTimer = new Timer(ServerTimer_Callback, null, 1000, 1000);
                m_ServerTimerEventTask = null;

                //--

                log.Debug("Initializing data store...");

                // A blank or whitespace schema leaves the data store on its own default schema;
                // the version on the next lines is always set.
                if (!string.IsNullOrWhiteSpace(config.DatabaseSchema))
                {
                    log.Debug("Database schema = [{0}].", config.DatabaseSchema);
                    iChen.Persistence.Server.DataStore.SetSchema(config.DatabaseSchema);
                }

                log.Debug("Database version = {0}.", config.DatabaseVersion);
                iChen.Persistence.Server.DataStore.SetVersion(config.DatabaseVersion);

                // Initialize the data store
                // Fails and shuts down if data store is not initialized
                iChen.Persistence.Server.DataStore.GetAllControllersAsync("default").Wait();
                log.Info("Data store initialized.");
                // Runs only after the data store query above has completed, so a store that cannot
                // be reached stops initialization before configuration is loaded.
                configService.Init();

                // The analytics engine starts if the local data store is enabled, or if the cloud
                // store is enabled with a non-blank key; e.g. EnableDataStore false,
                // EnableCloudStore true, CloudStore_Key blank gives "not enabled".
                if (config.EnableDataStore || (config.EnableCloudStore && !string.IsNullOrWhiteSpace(config.CloudStore_Key)))
                {
                    log.Debug("Initializing Analytics Engine...");
                    iChen.AnalyticsEngine.Init(config.DataStore, config.CloudStore_Account, config.CloudStore_Key);

                    // When both stores qualify, only the database message is logged, since the
                    // data store branch is checked first.
                    if (config.EnableDataStore)
                        log.Info($"Analytics Engine initialized on database [{config.DataStore}].");
                    else if (config.EnableCloudStore)
                        log.Info($"Analytics Engine initialized on account [{config.CloudStore_Account}].");
                }
                else
                {
                    log.Debug("No data storage is provisioned for the Analytics Engine.");
                    log.Info("Analytics Engine is not enabled.");
                }

                //--

                log.Debug("Starting OWIN host...");

                string sLocalHostUrl = $"http://*:{config.iChenWeb_Port}/";
                // Only an HttpListenerException wrapped in a TargetInvocationException is handled
                // here; any other start-up error falls through to the outer catch.
                try
                {
                    if (config.EnableCloudLog)
                    {
                        // The cloud log variant passes the cloud log account and key and no server
                        // log path.
                        iChen.Persistence.Web.Host.StartOWIN(config.CloudLog_Account, config.CloudLog_Key,
                            config.DatabaseSchema, config.DatabaseVersion,
                            LocalIP ?? sLocalHostUrl,
                            config.iChenWeb_WWW, config.iChenWeb_TerminalConfigFile, config.iChenWeb_Timeout);
                    }
                    else
                    {
                        // Without cloud logging the host is given the local server log path
                        // instead of cloud credentials.
                        iChen.Persistence.Web.Host.StartOWIN(
                            config.DatabaseSchema, config.DatabaseVersion,
                            LocalIP ?? sLocalHostUrl,
                            config.iChenWeb_WWW, config.iChenWeb_TerminalConfigFile, config.iChenWeb_ServerLogs_Path,
                            config.iChenWeb_Timeout);
                    }
                }
                catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException is System.Net.HttpListenerException)
                {
                    // Returning here leaves m_IsInitialized false, so the services below are never
                    // resolved and Run will refuse to start.
                    m_IsInitialized = false;
                    log.Error("Failed to start OWIN host.");
                    log.Error("---------------------------------------------------");
                    log.Error("Reason: Not running under an administrator account.");
                    log.Error("Solution: Add an HTTP permission to the URL ACL.");
                    log.Error("Steps: (1) Run Command Prompt as administrator.");
                    log.Error($"       (2) netsh http add urlacl url=\"{sLocalHostUrl}\" user=everyone");
                    log.Error("---------------------------------------------------");
                    log.Error("iChen Server Initialization Failed!");
                    return;
                }

                log.Info($"OWIN host started on port {config.iChenWeb_Port} and web root [{config.iChenWeb_WWW}].");

                if (config.RestrictMoldsToJobCards)
                    log.Info("Restrict molds to job cards only.");

                //--

                object dummy = container.Resolve<IDataStoreService>();
                // The resolved instances are thrown away; resolving them here makes the container
                // construct each service during initialization, so a failure lands in the outer
                // catch rather than at first use.
                dummy = container.Resolve<IUserService>();
                
                dummy = container.Resolve<ICacheService>();
                dummy = container.Resolve<ICloudStoreService>();
                dummy = container.Resolve<ITextService>();

                log.Info("iChen Server Initialization Successful.");

                //-- Update server info

                iChen.Persistence.Web.Host.CurrentStatus.Started = DateTime.Now;
                // Publishes the server's status to the web host: web port, terminal WebSocket port
                // as the protocol port, running flag and assembly version; Shutdown later clears
                // Port and IsRunning.
                iChen.Persistence.Web.Host.CurrentStatus.Port = config.iChenWeb_Port; 
                iChen.Persistence.Web.Host.CurrentStatus.OpenProtocol = config.Terminal_Ws_Port;
                iChen.Persistence.Web.Host.CurrentStatus.IsRunning = true;
                iChen.Persistence.Web.Host.CurrentStatus.Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                //--

                m_IsInitialized = true;

            } catch (Exception e)
            {
                // Any exception from an earlier step, including the data store query, ends up here
                // and leaves the server unable to run.
                m_IsInitialized = false;
                log.Error(e, "iChen Server Initialization Failed!");
            }
        }

        /// <summary>
        /// The Timer callback
        ///
        /// Handles timer events and raises the ServerTimerEvent.
        /// </summary>
        /// <param name="StateObj">The state object</param>
        protected void ServerTimer_Callback(Object StateObj)
        {
            // The timer ticks once a second, so the counter passes 60 on the 61st tick; the log is
            // flushed and the count restarts, i.e. roughly one flush every 61 seconds.
            m_FlushLogsCounter++;
            if (m_FlushLogsCounter > 60)
            {
                log.Flush();
                m_FlushLogsCounter = 0;
            }

            // A slow ServerTimerEvent handler causes later ticks to be dropped, not queued, so
            // handlers never run concurrently with themselves.
            if (m_ServerTimerEventTask != null && !m_ServerTimerEventTask.IsCompleted)
                return; // skip while the previous tick is still running
            // Only a completed task reaches this point, which Task.Dispose requires.
            m_ServerTimerEventTask?.Dispose();
            m_ServerTimerEventTask = System.Threading.Tasks.Task.Run(() => {
                OnServerTimerEvent(new ServerTimerEventArgs());
            });
        }

        /// <summary>
        /// Run the server
        /// </summary>
        /// <returns></returns>
        public Boolean Run()
        {
            try
            {
                // Without a fully initialized server nothing is started, no threads or listeners,
                // and the caller gets false.
                if (!this.m_IsInitialized)
                {
                    log.Error("Run aborted ! Server Initialization Failed!");
                    log.Flush();
                    return false;
                }

                log.Debug("iChen Server Listeners Starting...");

                // Start the IN queue threads
                for (int i = 0; i < config.InThread_Num; i++)
                {
                    // Each In# thread runs the same polling loop on the shared in queue;
                    // background threads do not keep the process alive, and the count comes from
                    // config.InThread_Num, matching the array size.
                    m_InQueueThreads[i] = new Thread(ProcInQueue);
                    m_InQueueThreads[i].Name = $"In#{i + 1}";
                    m_InQueueThreads[i].IsBackground = true;
                    m_InQueueThreads[i].Priority = ThreadPriority.Highest;
                    m_InQueueThreads[i].Start();
                }

                // Start the OUT queue thread(s)
                for (int i = 0; i < config.OutThread_Num; i++)
                {
                    // Out# threads poll the shared out queue the same way; with more than one,
                    // outgoing messages may be handled in parallel.
                    m_OutQueueThreads[i] = new Thread(ProcOutQueue);
                    m_OutQueueThreads[i].Name = $"Out#{i + 1}";
                    m_OutQueueThreads[i].IsBackground = true;
                    m_OutQueueThreads[i].Priority = ThreadPriority.Highest;
                    m_OutQueueThreads[i].Start();
                }

                // Check if IP defined in configuration matches any interface IP, if not, listen on all
                IPAddress listenerIP = IPAddress.Any;
                // A blank config.IP skips the lookup and the listeners bind to all interfaces.
                if (!String.IsNullOrWhiteSpace(config.IP))
                {
                    string hostName = Dns.GetHostName();
                    log.Debug("Server Hostname = [{0}].", hostName);

                    // Only the host's IPv4 addresses are kept as candidates for the configured IP.
                    List<IPAddress> IPList = Dns.GetHostEntry(hostName).AddressList
                        .Where(x => x.AddressFamily == AddressFamily.InterNetwork)
                        .Where(x => x.AddressFamily != AddressFamily.InterNetworkV6)
                        .ToList<IPAddress>();

                    log.Debug("Server IP addresses: ");
                    foreach (IPAddress ip in IPList)
                    {
                        log.Debug("> {0}", ip);
                    }

                    listenerIP = IPList.FirstOrDefault(x => x.ToString() == config.IP) ?? IPAddress.Any;
                    // IPAddress has no == overload, so this is a reference check that is true
                    // exactly when the ?? fallback above returned IPAddress.Any.
                    if (listenerIP == IPAddress.Any)
                        log.Info("Warning - Specified listener IP address [{0}] does not exist.", config.IP);
                }

                // Start the OPC-UA listener
                if (config.EnableOpcUa)
                {
                    // A failed OPC UA start is only logged; Run goes on to start the other
                    // listeners and the OPC UA listener is never added to m_ListenersDict.
                    try
                    {
                        IListener opcUaListener = icsOpcUaListenerFactory();
                        opcUaListener.Start(listenerIP, config.OpcUa_Port);
                        m_ListenersDict.Add("OpcUa", opcUaListener);
                    } catch (Opc.Ua.ServiceResultException)
                    {
                        log.Error("Cannot start OPC UA server! You should be running this under elevated Administrator rights.");
                    } catch (Exception e)
                    {
                        log.Error(e, "Cannot start OPC UA server!");
                    }
                }
                else
                {
                    log.Info("OPC UA Server is not enabled.");
                }

                // Start the controller listener
                IListener controllerListener = icsListenerFactory();
                // A failure here or in the terminal listener goes to the outer catch and Run
                // returns false, while the queue threads already started keep running.
                controllerListener.Start(listenerIP, config.Port);
                // Dictionary.Add throws on a duplicate key, so a second call to Run fails here or
                // at "OpcUa" and returns false.
                m_ListenersDict.Add("Controller", controllerListener);

                // Start the terminal listener
                IListener terminalListener = icsTerminalWsListenerFactory();
                terminalListener.Start(listenerIP, config.Terminal_Ws_Port);
                m_ListenersDict.Add("TerminalWs", terminalListener);

                log.Info("iChen Server Listeners Started.");
                log.Flush();
                return true;
            }
            catch (Exception e)
            {
                log.Error(e, "iChen Server Run Error");
                log.Flush();
                return false;
            }
        }

        /// <summary>
        /// Shutdown the server
        /// </summary>
        public void Shutdown()
        {
            try
            {
                log.Debug("iChen Server Shutdown Begins...");

                // Listeners are closed first so no new connections arrive while existing ones are
                // torn down.
                foreach (KeyValuePair<string, IListener> item in m_ListenersDict)
                {
                    item.Value.Close();
                }

                // No more timer ticks after shutdown.
                m_ServerTimer?.Dispose();

                // Stop processing OUT messages, process all IN messages
                m_ProcessOutputs = false;

                // Close all remaining sockets
                foreach (KeyValuePair<string, IClientConnection> m in m_SocketsDict)
                {
                    // If closing a connection leads to its entry being removed, the
                    // ConcurrentDictionary enumeration continues without throwing.
                    m.Value.Close();
                }

                // Wait for all remaining messages to be processed (wait up to 2 seconds)
                int nMaxCount = 20;
                // The loop exits as soon as the in queue is empty, otherwise after 20 sleeps of
                // 100 ms; the In# threads keep running meanwhile because m_ProcessInputs is still
                // true.
                int nInner = 0;
                while (m_InQueue.Count > 0 && nInner < nMaxCount)
                {
                    Thread.Sleep(100);
                    nInner++;
                }

                log.Info("iChen Server Shutdown Completed.");

                //Only update information that this instance finished running
                iChen.Persistence.Web.Host.CurrentStatus.Port = null;
                // Only Port and IsRunning are reset; the start time and version stay as published.
                iChen.Persistence.Web.Host.CurrentStatus.IsRunning = false;
                //--
                m_ProcessInputs = false;
            }
            catch (Exception e)
            {
                // If a step throws, the remaining steps are skipped, including clearing
                // m_ProcessInputs, so the In# threads keep polling; the log is still flushed
                // below.
                log.Error(e);
            }
            log.Flush();
        }

        /// <summary>
        /// Thread method - this loop handles inqueue messages
        /// </summary>
        public void ProcInQueue()
        {
            try
            {
                // The flag is checked only between messages, so a message being handled when
                // Shutdown clears it is finished first.
                while (m_ProcessInputs)
                {
                    // A null result is treated as an empty queue; the loop then sleeps 1 ms and
                    // polls again.
                    RecvMsgEventArgs item = m_InQueue.Dequeue();
                    if (item != null)
                    {
                        // Handler exceptions are caught inside OnInMessageFromClientEvent, so only
                        // an exception from the queue itself reaches the outer catch and ends this
                        // thread's loop.
                        OnInMessageFromClientEvent(item);
                    }
                    else
                    {
                        // nothing to process in the queue so just wait a little
                        Thread.Sleep(1);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e, "Handle InQueue [Exception] - {0}", e.Message);
            }
        }

        /// <summary>
        /// Mirrors ProcInQueue for outgoing messages, stopping once Shutdown clears
        /// m_ProcessOutputs.
        /// </summary>
        public void ProcOutQueue()
        {
            try
            {
                // Checked between messages only; after it turns false, messages left in the out
                // queue are not sent.
                while (m_ProcessOutputs)
                {
                    SendMsgEventArgs item = m_OutQueue.Dequeue();

                    if (item != null)
                    {
                        OnOutMessageToClientEvent(item);
                    }
                    else
                    {
                        // nothing to process in out queue so just wait a little
                        Thread.Sleep(1);
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e, "Handle InQueue [Exception] - {0}", e.Message);
            }
        }

        /// <summary>
        /// Raises the InMessageFromClientEvent. 
        ///
        /// This event is raised when we receive a message from a client (a message was placed on the input queue)
        /// </summary>
        /// <param name="args">RecvMsgEventArgs containing information for this event that will
        /// be passed to delegates</param>
        protected virtual void OnInMessageFromClientEvent(RecvMsgEventArgs arg)
        {
            try
            {
                arg.ApplyFilter = true; // all input messages are to be filtered
                // Subscribers run synchronously on the calling In# thread, so a slow subscriber
                // holds up that thread's next message.
                InMessageToClientEvent?.Invoke(this, arg);
            }
            catch (Exception e)
            {
                log.Error(e, "OnInMessageFromClientEvent [Exception] - {0}", e.Message);
            }
        }

        /// <summary>
        /// Raises the OutMessageToClientEvent. 
        ///
        /// This event is raised when we're ready to send a message to a client (a message was placed on the output queue)
        /// </summary>
        /// <param name="args">SendMsgEventArgs containing information for this event that will
        /// be passed to delegates</param>
        protected virtual void OnOutMessageToClientEvent(SendMsgEventArgs arg)
        {
            try
            {
                // A message flagged ToInQueue is not sent out; it is rebuilt as the matching
                // received-message type and placed back on the in queue, so it goes through
                // inbound processing like a message from a client.
                if (arg.ToInQueue)
                {
                    // We're sending this directly to the controller or terminal. Convert our 'SendMsgEventArgs' back to 'RecvMgsEventArgs'
                    RecvMsgEventArgs outargs = null;
                    // Determine the type of return
                    if (arg is ControllerSendMsgEventArgs controllerOutMsg && Controllers.Any())
                    {
                        // Controller messages are re-queued only while at least one controller is
                        // connected; header, data, address, priority, client type and filter are
                        // copied across.
                        outargs = new ControllerSocketRecvMsgEventArgs().With(x =>
                        {
                            x.Header = controllerOutMsg.Header;
                            x.Data = controllerOutMsg.Data;
                            x.IP = controllerOutMsg.IP;
                            x.Port = controllerOutMsg.Port;
                            x.Priority = controllerOutMsg.Priority;
                            x.ClientType = controllerOutMsg.ClientType;
                            x.Filter = controllerOutMsg.Filter;
                        });
                        log.Debug("Resend {0} -> Controller In Queue", (MSGCOMMAND_C2S)controllerOutMsg.Header.CommandID);
                    }
                    // Terminal messages likewise need at least one connected terminal; the
                    // protocol message object itself is passed on.
                    if (arg is TerminalSendMsgEventArgs terminalOutMsg && Terminals.Any())
                    {

                        outargs = new TerminalWebSocketRecvMsgEventArgs().With(x =>
                        {
                            x.Message = terminalOutMsg.Message;
                            x.IP = terminalOutMsg.IP;
                            x.Port = terminalOutMsg.Port;
                            x.Priority = terminalOutMsg.Priority;
                            x.ClientType = terminalOutMsg.ClientType;
                            x.Filter = terminalOutMsg.Filter;
                        });
                        log.Debug($"Resend {terminalOutMsg.Message.TypeName} -> Terminal In Queue");
                    }

                    // If neither branch matched, for example a controller message with no
                    // controllers connected, the message is dropped without a log entry.
                    if (outargs != null)
                        m_InQueue.Enqueue(outargs.Priority, outargs);
                    return;
                }

                // Only messages that are really sent out reach this point; they are marked for
                // filtering like inbound messages.
                arg.ApplyFilter = true;
                OutMessageToClientEvent?.Invoke(this, arg);
            }
            catch (Exception e)
            {
                log.Error(e, "OnOutMessageToClientEvent [Exception] - {0}", e.Message);
            }
        }

        /// <summary>
        /// Server Timer event handler
        /// </summary>
        /// <param name="args">Empty server timer event arg</param>
        protected virtual void OnServerTimerEvent(ServerTimerEventArgs arg)
        {
            // Called on a thread-pool task started by the timer callback, not on the timer thread.
            ServerTimerEvent?.Invoke(this, arg);
        }

        #region Event Handlers

        /// <summary>
        /// Handles new client connection event.
        /// 
        /// Creates the client connection and controller objects for a new machine,
        /// or restarts the connection of a machine that already exists.
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="args">New client connection event arg object</param>
        [SubscribesTo("NewClientConnection")]
        public void HandleEvent(object sender, NewClientConnectionEventArgs e)
        {
            // The connection key is "remote IP:remote port", so the same machine connecting from a
            // new source port gets a new entry.
            Socket sessionSocket = e.ClientSocket;

            IPEndPoint localIPEndPoint = (IPEndPoint)sessionSocket.LocalEndPoint;
            IPEndPoint remoteIPEndPoint = (IPEndPoint)sessionSocket.RemoteEndPoint;
            string remoteIpAddress = remoteIPEndPoint.Address.ToString();
            int remotePort = remoteIPEndPoint.Port;

            //-------------------------
            IClientConnection client;
            string remoteIpPortKey = remoteIpAddress + ":" + remotePort.ToString();
            // An existing entry counts as a reconnect only if it is a controller; a terminal under
            // the same key falls to the new-machine branch, where TryAdd fails.
            if (m_SocketsDict.TryGetValue(remoteIpPortKey, out client)
                && client.ClientType == CLIENT_TYPE.CONTROLLER)
            {
                if (client == null) return;
                // A live connection under the same key rejects the newcomer; the incoming socket
                // is not wrapped or opened here, and the counter is not incremented.
                if (client.IsConnected && client.IsSocketAlive)
                {
                    log.Info("Machine already exists at [{0}], no more connection allowed!", remoteIpPortKey);
                    return;
                }

                // The new connection takes over from the stale one via HandleReconnect and
                // replaces it in m_SocketsDict; the controller object already in m_ControllersDict
                // is kept.
                IClientConnection newClient = controllerSocketFactory(sessionSocket);
                newClient.HandleReconnect(client);
                m_SocketsDict[remoteIpPortKey] = newClient;
                newClient.Open();
                log.Info("Machine at [{0}] already exists, connection restarted!", remoteIpPortKey);
            }
            else
            {
                log.Info("New machine at [{0}] connected.", remoteIpPortKey);
                //New client connection
                client = controllerSocketFactory(sessionSocket);
                // The controller is created and initialized before its connection is opened, and
                // before either is registered in the dictionaries.
                IController controller = controllerFactory(remoteIpAddress, remotePort);
                controller.Initialize();

                client.Open();

                // TryAdd fails if another connection claimed the key in the meantime; the
                // controller just created is then not stored and the count is left unchanged.
                if (!m_SocketsDict.TryAdd(remoteIpPortKey, client))
                {
                    log.Error("Add new machine failed");
                    return;
                }
                this.m_ControllersDict.TryAdd(remoteIpPortKey, controller);
            }
            // Counted both for a new machine and for a restarted connection.
            Interlocked.Increment(ref m_ActiveControllerCount);
        }

        /// <summary>
        /// Handles disconnect event.
        /// 
        /// Removes the client connection and the controller of the disconnected machine.
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="args">Disconnect event arg object</param>
        [SubscribesTo("ClientDisconnect")]
        public void HandleEvent(object sender, ClientDisconnectEventArgs e)
        {
            // The sender must be the connection that dropped; its IP and port rebuild the
            // dictionary key.
            IClientConnection socket = (IClientConnection)sender;

            string remoteIpAddress = socket.IP;
            int remotePort = socket.Port;

            {
                string remoteIpPortKey = remoteIpAddress + ":" + remotePort.ToString();
                // The out parameter replaces the sender reference with the stored connection,
                // which is removed only when it is a controller.
                if (m_SocketsDict.TryGetValue(remoteIpPortKey, out socket))
                {
                    if (socket.ClientType == CLIENT_TYPE.CONTROLLER)
                    {
                        eventBroker.UnregisterSubscriberAllEvent(socket as IGId);
                        m_SocketsDict.TryRemove(remoteIpPortKey, out socket);
                    }
                }
                // The controller's Disconnect is waited for synchronously on the calling thread
                // before it is unregistered from the broker and removed.
                if (m_ControllersDict.TryGetValue(remoteIpPortKey, out IController controller))
                {
                    controller.Disconnect().Wait();
                    eventBroker.UnregisterSubscriberAllEvent(controller as IGId);
                    eventBroker.UnregisterPublisherAllEvent(controller as IGId);
                    m_ControllersDict.TryRemove(remoteIpPortKey, out controller);
                }
            }
            // Decremented even when no matching entry was found.
            Interlocked.Decrement(ref m_ActiveControllerCount);

            //-----------------

            iChen.Persistence.Web.Host.CurrentStatus.Controllers.Remove($"{remoteIpAddress}:{remotePort}");
        }

        /// <summary>
        /// Handles timeout event.
        /// 
        /// Closes the connection of a controller that timed out.
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="args">Timeout event arg object</param>
        [SubscribesTo("ClientTimeout")]
        public void HandleEvent(object sender, ClientTimeoutEventArgs e)
        {
            // Timeouts of other client types are ignored.
            if (e.ClientType == CLIENT_TYPE.CONTROLLER)
            {
                IClientConnection socket;

                string remoteIpPortKey = e.IP + ":" + e.Port.ToString();
                log.Info("Connection [{0}] timed out!", remoteIpPortKey);
                if (m_SocketsDict.TryGetValue(remoteIpPortKey, out socket))
                {
                    if (socket.ClientType == CLIENT_TYPE.CONTROLLER)
                    {
                        // Only the connection is closed here; no dictionary entry is removed and
                        // no broker registration is changed by this handler.
                        socket.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Handles socket received messages event.
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">Socket received message event arg object</param>
        [SubscribesTo("ClientSocketRecvMsg")]
        public void HandleEvent(object sender, ControllerSocketRecvMsgEventArgs e)
        {
            // Higher-priority messages are taken from the queue first; the actual handling happens
            // later on an In# thread.
            m_InQueue.Enqueue(e.Priority, e);
            log.Debug("Controller [{0}:{1}] -> In Queue", e.IP, e.Port);
        }

        /// <summary>
        /// Handles out queue messages.
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="e">Socket received message event arg object</param>
        [SubscribesTo("ClientSendMsg")]
        public void HandleEvent(object sender, SendMsgEventArgs e)
        {
            // Every outgoing message passes through the out queue, including those flagged
            // ToInQueue, which OnOutMessageToClientEvent later routes back to the in queue.
            m_OutQueue.Enqueue(e.Priority, e);
            // Placeholders 2 and 3 put the message and its client type first in the text, then the
            // address.
            log.Debug("{2} -> {3} [{0}:{1}] Out Queue", e.IP, e.Port, e, e.ClientType);
        }
        #endregion

        /// <summary>
        /// Handles a new terminal WebSocket the same way controllers are handled: a live terminal
        /// under the same key is refused, a stale one is replaced, otherwise a new terminal is
        /// created.
        /// </summary>
        [SubscribesTo("NewWebSocketConnection")]
        public void HandleEvent(object sender, NewWebSocketConnectionEventArgs e)
        {
            string remoteIP = e.WebSocketSession.IP;
            int remotePort = e.WebSocketSession.Port;
            //New client connection
            IWebSocketSession webSocket = e.WebSocketSession;

            string remoteIpPortKey = $"{remoteIP}:{remotePort}";
            IClientConnection client;

            ITerminal terminal;
            if (m_SocketsDict.TryGetValue(remoteIpPortKey, out client)
                && client.ClientType == CLIENT_TYPE.TERMINAL)
            {
                if (client == null) return;
                if (client.IsConnected && client.IsSocketAlive)
                {
                    log.Info("Terminal client already exists at [{0}], no more connection allowed!", remoteIpPortKey);
                    // The duplicate client is answered with a JoinResponseMessage built from fixed
                    // values before the handler returns without registering it.
                    webSocket.Send(
                        new JoinResponseMessage(99, 0, null, 0)
                        .ToJSON()
                    );
                    return;
                }

                // The new connection takes over from the stale one and replaces it in
                // m_SocketsDict; the existing terminal object is told about the reconnect before
                // the new connection opens.
                IClientConnection newClientConnection = terminalWebSocketFactory(webSocket);
                newClientConnection.HandleReconnect(client);
                m_SocketsDict[remoteIpPortKey] = newClientConnection;
                m_TerminalsDict.TryGetValue(remoteIpPortKey, out terminal);
                terminal.HandleReconnect();
                newClientConnection.Open();

                log.Info("Terminal client at [{0}] already exists, connection restarted!", remoteIpPortKey);
            }
            else
            {
                log.Info("New terminal client at [{0}] connected.", remoteIpPortKey);
                //New client connection
                client = terminalWebSocketFactory(webSocket);
                // As with controllers, the terminal is created and initialized before its
                // connection is opened and registered.
                terminal = terminalFactory(remoteIP, remotePort);
                terminal.Initialize();

                client.Open();

                // TryAdd fails if the key was taken concurrently; the terminal is then not stored
                // and neither the count nor the status entry is updated.
                if (!m_SocketsDict.TryAdd(remoteIpPortKey, client))
                {
                    log.Error("Add new terminal client failed");
                    return;
                }
                this.m_TerminalsDict.TryAdd(remoteIpPortKey, terminal);
            }
            Interlocked.Increment(ref m_ActiveTerminalCount);
            // The status entry maps the key to "default org id:connection ID"; on reconnect it is
            // overwritten with the new connection's ID.
            iChen.Persistence.Web.Host.CurrentStatus.Clients[remoteIpPortKey] = $"{userService.defaultOrgId}:{client.ID}";
        }

        [SubscribesTo("TerminalWebSocketRecvMsg")]
        public void HandleEvent(object sender, TerminalWebSocketRecvMsgEventArgs e)
        {
            // Terminal messages share the in queue with controller messages and are ordered with
            // them by priority.
            m_InQueue.Enqueue(e.Priority, e);
            log.Debug("Terminal [{0}:{1}] {2} -> In Queue", e.IP, e.Port, e.Message.TypeName);
        }

        [SubscribesTo("WebSocketDisconnect")]
        public void HandleEvent(object sender, WebSocketDisconnectEventArgs e)
        {
            // The key is built the same way as on connect, so the matching connection and terminal
            // are found.
            string remoteIP = e.WebSocketSession.IP;
            int remotePort = e.WebSocketSession.Port;

            string remoteIpPortKey = $"{remoteIP}:{remotePort}";
            {
                if (m_SocketsDict.TryGetValue(remoteIpPortKey, out IClientConnection socket)
                    && socket.ClientType == CLIENT_TYPE.TERMINAL)
                {
                    if (socket.Port != remotePort)
                        return;
                    // The connection is closed and unregistered from the broker before it leaves
                    // m_SocketsDict; only terminal entries are touched.
                    socket.Close();
                    eventBroker.UnregisterSubscriberAllEvent(socket as IGId);
                    m_SocketsDict.TryRemove(remoteIpPortKey, out socket);
                }

                // The terminal is removed from broker subscriptions and publications, then from
                // the dictionary, independently of whether a connection was found above.
                if (m_TerminalsDict.TryGetValue(remoteIpPortKey, out ITerminal terminal))
                {
                    eventBroker.UnregisterSubscriberAllEvent(terminal as IGId);
                    eventBroker.UnregisterPublisherAllEvent(terminal as IGId);
                    m_TerminalsDict.TryRemove(remoteIpPortKey, out terminal);
                }
            }
            // Decremented even when no matching entry was found.
            Interlocked.Decrement(ref m_ActiveTerminalCount);
            //-----------------

            iChen.Persistence.Web.Host.CurrentStatus.Clients.Remove(remoteIpPortKey);
        }
    }
}
