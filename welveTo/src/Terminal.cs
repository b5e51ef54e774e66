/*
 * Holds the server-side session of one connected terminal, keyed by its IP and port. Incoming
 * messages arrive through the InMessageToClient subscription, and HandleEvent waits on
 * ProcessInMsg, which dispatches by TypeName. Join checks the password and sets Filters, OrgId and
 * m_LastJoinCounter, which later requests read: terminal requests pass only when their filter bit
 * is set and, except for ReadMoldData, when their Sequence is newer than the last Join. Replies
 * for the terminal are returned to ProcessInMsg and published there, while commands for a
 * controller are built with a binary header and published inside their handlers; both leave
 * through TerminalSendMsgEvent. Timer ticks count down to periodic Alive messages.
 */
using iChen.OpenProtocol;
using iChen.Persistence.Server;
using iChen.Persistence.Web;
using welveTo.Services;
using Unity;
using SimpleEventBroker;
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Utils;

namespace welveTo
{
    public class Terminal : BaseDO, ITerminal, IEventFilter, ISubscriber<RecvMsgEventArgs>, ISubscriber<ServerTimerEventArgs>
    {
        /// <summary>
        /// Sequence of the most recent Join. Request handlers drop any request whose Sequence is
        /// not greater: after a Join numbered 5, a request numbered 4 gets no reply while one
        /// numbered 6 is handled.
        /// </summary>
        protected long m_LastJoinCounter = 0;

        public Version Version { get; protected set; } = new Version(0, 0, 0);
        public string IP { get; protected set; } = "";
        public int Port { get; protected set; } = 0;
        public uint SessionId { get; protected set; } = 0;
        public string OrgId { get; protected set; } = "";
        /// <summary>
        /// Starts as None, so every filtered message is dropped until a Join succeeds;
        /// HandleReconnect resets it to None.
        /// </summary>
        public Filters Filters { get; protected set; } = Filters.None;
        public CLIENT_TYPE ClientType => CLIENT_TYPE.TERMINAL;

        /// <summary>
        /// Number of timer ticks between Alive messages sent to the terminal.
        /// </summary>
        protected readonly int SEND_ALIVE_COUNTER;
        protected int m_SendAliveCount = 0;
        protected readonly int RECV_ALIVE_COUNTER;
        protected int m_ReceiveAliveCount = 0;

        public string ID { get; private set; }

        protected readonly IUserService userService;
        protected readonly IDataStoreService dataStore;
        protected readonly ICacheService cache;
        protected readonly ITextService textService;

        protected readonly Func<MsgHeader> msgHeaderFactory;

        [Publishes("ClientSendMsg")]
        public event EventHandler<SendMsgEventArgs> TerminalSendMsgEvent;

        public Terminal(
            ILogger log,
            IConfig config,
            [Dependency("New")] Func<MsgHeader> msgHeaderFactory,
            string ip,
            int port,
            IUserService userService,
            IDataStoreService dataStoreService,
            ICacheService cacheService,
            ITextService textService
            ) : base(log)
        {
            SEND_ALIVE_COUNTER = config.SendAliveCounter;
            RECV_ALIVE_COUNTER = config.RecvAliveCounter;
            // Counting starts full, so the first tick-driven Alive comes after SEND_ALIVE_COUNTER
            // ticks; Initialize covers the start with an immediate one.
            m_SendAliveCount = SEND_ALIVE_COUNTER;

            this.userService = userService;
            this.dataStore = dataStoreService;
            this.cache = cacheService;
            this.textService = textService;

            this.msgHeaderFactory = msgHeaderFactory;

            IP = ip;
            Port = port;

            // Until a Join sets the user's organization, lookups use the default one;
            // HandleReconnect restores it.
            OrgId = userService.defaultOrgId;

            // Used as the prefix of log lines; the same IP:Port text keys this client in the host
            // status table during Join.
            ID = $"{IP}:{Port}";
        }

        public async Task ProcessInMsg(TerminalWebSocketRecvMsgEventArgs arg)
        {
            Message inMsg = arg.Message;
            TerminalSendMsgEventArgs outArg = null;

            log.Debug("Terminal {0} : Command {1}", IP, inMsg.TypeName);

            try
            {
                // The first six cases are requests made by the terminal. The controller-originated
                // cases below are forwarded only when the sender type is CONTROLLER, and are
                // otherwise logged as errors. Alive is accepted with no reply.
                switch (inMsg.TypeName)
                {
                    case "Join":
                        outArg = await HandleJoin(arg).ConfigureAwait(false);
                        break;

                    case "RequestControllersList":
                        // A request the terminal is not subscribed to gets no reply at all, since
                        // outArg stays null.
                        if (IsSubscribedToMessage(Filters.ControllersList))
                        {
                            outArg = await HandleReqControllerList(arg).ConfigureAwait(false);
                        }
                        break;

                    case "RequestMoldData":
                        if (IsSubscribedToMessage(Filters.MoldsData))
                        {
                            outArg = await HandleReqMoldData(arg).ConfigureAwait(false);
                        }
                        break;

                    case "ReadMoldData":
                        if (IsSubscribedToMessage(Filters.MoldsData))
                        {
                            outArg = await HandleReadMoldData(arg).ConfigureAwait(false);
                        }
                        break;

                    case "JobCardsList":
                        if (IsSubscribedToMessage(Filters.JobCardsList))
                        {
                            outArg = await HandleJobCardsList(arg).ConfigureAwait(false);
                        }
                        break;

                    case "OperatorInfo":
                        if (IsSubscribedToMessage(Filters.OperatorsList))
                        {
                            outArg = await HandleOperatorInfo(arg).ConfigureAwait(false);
                        }
                        break;

                    case "ControllerStatus":
                        if (arg.ClientType == CLIENT_TYPE.CONTROLLER)
                        {
                            // The cast relies on the ControllerStatus type name arriving with a
                            // ControllerStatusMessage; a mismatch throws and is caught below.
                            ControllerStatusMessage statusMsg = (ControllerStatusMessage)arg.Message;
                            // The filter is picked by what the status carries, checked in order:
                            // an alarm key means Alarms, else an audit key means Audits, else
                            // ControllersList. A status with both keys is tested against Alarms
                            // only.
                            if (statusMsg.Alarm.Key != null)
                            {
                                if (!IsSubscribedToMessage(Filters.Alarms)) break;
                            }
                            else if (statusMsg.Audit.Key != null)
                            {
                                if (!IsSubscribedToMessage(Filters.Audits)) break;
                            }
                            else
                            {
                                if (!IsSubscribedToMessage(Filters.ControllersList)) break;
                            }
                            outArg = RedirectMessageToClient(arg);
                        }
                        else
                        {
                            log.Error("[{0}] Invalid Terminal Indirect Command : {1} from {2}", ID, inMsg.TypeName, arg.ClientType);
                        }
                        break;

                    case "CycleData":
                        if (arg.ClientType == CLIENT_TYPE.CONTROLLER)
                        {
                            if (IsSubscribedToMessage(Filters.CycleData))
                            {
                                outArg = RedirectMessageToClient(arg);
                            }
                        }
                        else
                        {
                            log.Error("[{0}] Invalid Terminal Indirect Command : {1} from {2}", ID, inMsg.TypeName, arg.ClientType);
                        }
                        break;

                    case "MoldData":
                        if (arg.ClientType == CLIENT_TYPE.CONTROLLER)
                        {
                            if (IsSubscribedToMessage(Filters.MoldsData))
                            {
                                outArg = RedirectMessageToClient(arg);
                            }
                        }
                        else
                        {
                            log.Error("[{0}] Invalid Terminal Indirect Command : {1} from {2}", ID, inMsg.TypeName, arg.ClientType);
                        }
                        break;

                    case "ControllerAction":
                        if (arg.ClientType == CLIENT_TYPE.CONTROLLER)
                        {
                            if (IsSubscribedToMessage(Filters.ReportControllerAction))
                            {
                                outArg = RedirectMessageToClient(arg);
                            }
                        }
                        else
                        {
                            log.Error("[{0}] Invalid Terminal Indirect Command : {1} from {2}", ID, inMsg.TypeName, arg.ClientType);
                        }
                        break;

                    case "LoginOperator":
                        if (arg.ClientType == CLIENT_TYPE.CONTROLLER)
                        {
                            if (IsSubscribedToMessage(Filters.OperatorsList))
                            {
                                outArg = RedirectMessageToClient(arg);
                            }
                        }
                        else
                        {
                            log.Error("[{0}] Invalid Terminal Indirect Command : {1} from {2}", ID, inMsg.TypeName, arg.ClientType);
                        }
                        break;

                    case "RequestJobCardsList":
                        if (arg.ClientType == CLIENT_TYPE.CONTROLLER)
                        {
                            if (IsSubscribedToMessage(Filters.JobCardsList))
                            {
                                outArg = RedirectMessageToClient(arg);
                            }
                        }
                        else
                        {
                            log.Error("[{0}] Invalid Terminal Indirect Command : {1} from {2}", ID, inMsg.TypeName, arg.ClientType);
                        }
                        break;

                    case "Alive":
                        break;

                    default:
                        log.Error("[{0}] Unknown Terminal Command : {1} ", ID, inMsg.TypeName);
                        break;
                }

                // Controller-bound commands are already published inside their handlers, which
                // return null, so only replies meant for the terminal get here.
                if (outArg?.Message != null)
                {
                    log.Debug("[{0}] Sent [{1}] Message to Output Queue.", ID, outArg?.Message?.TypeName);

                    OnTerminalSendMsgEvent(outArg);
                }
            }
            catch (Exception e)
            {
                // Any failure, including a handler throwing, is logged and swallowed, so nothing
                // is sent for that message and the subscription keeps working.
                log.Error(e, "Process In Message Exception : Terminal {0}, Command {1}", IP, inMsg.TypeName);
            }
        }

        /// <summary>
        /// HasFlag is true only when every bit of flag is set in Filters; for example, Filters =
        /// Alarms | CycleData passes Alarms but not ControllersList.
        /// </summary>
        protected bool IsSubscribedToMessage(Filters flag) => Filters.HasFlag(flag);

        protected async Task<TerminalSendMsgEventArgs> HandleReqControllerList(TerminalWebSocketRecvMsgEventArgs arg)
        {
            RequestControllersListMessage inMsg = (RequestControllersListMessage)arg.Message;

            TerminalSendMsgEventArgs outArg = null;

            if (inMsg.Sequence > m_LastJoinCounter)
            {
                var controllersAll = await dataStore.GetControllers(OrgId).ConfigureAwait(false);

                // Maps controller ID to name for the cache lookup. Two stored controllers with the
                // same ID after the uint cast would make ToDictionary throw, ending in
                // ProcessInMsg's handler with no reply.
                var controllersDataStore = controllersAll.Values.ToDictionary(c => (uint)c.ID, c => c.Name);
                var controllersList = (await cache.GetAllControllers(OrgId, controllersDataStore))
                    .ToList();
                // Adds every stored controller the cache did not return as an offline, logged-off
                // entry. For example, stored IDs 1 and 2 with only 1 cached yield 1 from the cache
                // plus 2 as a placeholder.
                foreach (var dskv in controllersAll)
                {
                    if (controllersList.Exists(y => y.ControllerId == dskv.Key)) continue;
                    var c = dskv.Value;
                    controllersList.Add(new iChen.OpenProtocol.Controller((uint)c.ID, c.Type, c.Version, c.Model, c.IP, OpModes.OFFLINE, JobModes.LOG_OFF, null, c.Name, null, DateTime.MinValue, 0, null));
                }

                // The reply's filter is built from this terminal's IP, the incoming message's port
                // and the terminal type, routing it back to the requester.
                outArg = new TerminalSendMsgEventArgs().With(x =>
                {
                    x.Message = new ControllersListMessage(controllersList, 0);

                    x.IP = IP;
                    x.Port = arg.Port;
                    x.Priority = MsgHeader.PRIORITY_NORMAL;
                    x.ClientType = ClientType;
                    x.Sender = this;
                    x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
                });
            }

            // Null when the request was not newer than the last Join.
            return await Task.FromResult(outArg);
        }

        protected async Task<TerminalSendMsgEventArgs> HandleReadMoldData(TerminalWebSocketRecvMsgEventArgs arg)
        {
            var inMsg = (ReadMoldDataMessage)arg.Message;
            try
            {
                var controllersAll = await dataStore.GetControllers(OrgId).ConfigureAwait(false);
                // The controller must belong to this organization in the data store or, failing
                // that, in the cache; otherwise null means no reply. No sequence check is made
                // here.
                if (!controllersAll.Values.Any(c => (uint)c.ID == inMsg.ControllerId))
                {
                    var controllersDataStore = controllersAll.Values.ToDictionary(c => (uint)c.ID, c => c.Name);
                    var controllersList = await cache.GetAllControllers(OrgId, controllersDataStore);
                    if (!controllersList.Any(c => c.ControllerId == inMsg.ControllerId)) return null;
                }

                // Reads the requested field from the controller's cached Settings dictionary and
                // sends the value as returned.
                var value = await cache.GetFieldDictionaryItem(inMsg.ControllerId, "Settings", inMsg.Field).ConfigureAwait(false);
                var outArg = new TerminalSendMsgEventArgs().With(x =>
                {
                    x.Message = new MoldDataValueMessage(inMsg.ControllerId, inMsg.Field, value, 0);

                    x.IP = IP;
                    x.Port = Port;
                    x.Priority = MsgHeader.PRIORITY_HIGH;
                    x.ClientType = ClientType;
                    x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
                });
                return await Task.FromResult(outArg);
            }
            catch (Exception e) { log.Error(e); return null; }
        }

        protected async Task<TerminalSendMsgEventArgs> HandleReqMoldData(TerminalWebSocketRecvMsgEventArgs arg)
        {
            RequestMoldDataMessage inMsg = (RequestMoldDataMessage)arg.Message;

            TerminalSendMsgEventArgs outArg = null;

            if (inMsg.Sequence > m_LastJoinCounter)
            {
                // Turns the request into a binary-header command for the controller. ToInQueue,
                // together with a filter built from OrgId, the controller ID and the CONTROLLER
                // type, routes it to that controller rather than back to the terminal. It is
                // published at once, and the method returns null.
                ControllerSendMsgEventArgs cMsg = new ControllerSendMsgEventArgs().With(x =>
                {
                    x.Header = msgHeaderFactory();
                    x.Header.SenderID = 0x03000000;
                    x.Header.CommandID = (int)MSGCOMMAND_T2S.MOLD_SUMMARY_INFO_REQ;
                    x.Header.Priority = MsgHeader.PRIORITY_HIGHEST;
                    // Arg1 carries the target controller ID as bytes.
                    x.Header.Arg1 = inMsg.ControllerId.GetByteArrayFromValue();

                    if (x.Data != null) x.Header.MsgLen += (ushort)x.Data.Length;

                    x.IP = IP;
                    x.Port = arg.Port;
                    x.Priority = x.Header.Priority;
                    x.ClientType = ClientType;
                    x.ToInQueue = true;
                    x.Filter = FilterBuilder.BuildFilter(OrgId, inMsg.ControllerId.ToString(), CLIENT_TYPE.CONTROLLER);
                });

                OnTerminalSendMsgEvent(cMsg);
            }

            return await Task.FromResult(outArg);
        }

        protected async Task<TerminalSendMsgEventArgs> HandleJoin(TerminalWebSocketRecvMsgEventArgs arg)
        {
            byte level;
            JoinMessage inMsg = (JoinMessage)arg.Message;

            log.Info("[{0}] JOIN : Org = [{1}]", ID, inMsg.OrgId);

            // A Join without an OrgId is checked against the default organization.
            User user = await userService.GetUser(inMsg.OrgId ?? userService.defaultOrgId, inMsg.Password).ConfigureAwait(false);
            string username;
            // A failed login clears both Filters and OrgId, so every filtered request and
            // forwarded update is dropped until the next successful Join; its JoinResponse
            // carries the refusal code 99 instead of 101.
            if (user == null)
            {
                username = "Unknown";
                level = 0;

                Filters = Filters.None;
                OrgId = "";
            }
            else
            {
                username = user.Name;
                level = user.AccessLevel;

                // Effective filters are the intersection of what the user may see and what the
                // Join asked for. For example, a user allowed Alarms | CycleData who requests
                // Alarms | Audits gets Alarms.
                Filters = user.Filters & inMsg.Filter;
                OrgId = user.OrgId;
            }

            log.Info("[{0}] JOIN RESULT : User = [{1}], Level = {2}, User Filters = [{3}], Filters = [{4}].", ID, username, level, user?.Filters ?? Filters.None, Filters);

            string sKey = $"{IP}:{Port}";
            // Overwrites this client's entry in the shared status table on every Join, successful
            // or not.
            Host.CurrentStatus.Clients[sKey] = $"{OrgId}:{username} ({level}) [{Filters}]";

            // Recorded even when the login fails, so requests numbered up to this Join are ignored
            // afterwards too.
            m_LastJoinCounter = inMsg.Sequence;

            uint JoinResult = (user == null) ? 99u : 101u;

            var outArg = new TerminalSendMsgEventArgs().With(x =>
            {
                x.Message = new JoinResponseMessage(JoinResult, level, null, 0);

                x.IP = IP;
                x.Port = arg.Port;
                x.Priority = MsgHeader.PRIORITY_NORMAL;
                x.ClientType = ClientType;
                x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
            });
            return await Task.FromResult(outArg);
        }

        protected async Task<TerminalSendMsgEventArgs> HandleOperatorInfo(TerminalWebSocketRecvMsgEventArgs arg)
        {
            OperatorInfoMessage inMsg = (OperatorInfoMessage)arg.Message;

            TerminalSendMsgEventArgs outArg = null;

            if (inMsg.Sequence > m_LastJoinCounter)
            {
                ControllerSendMsgEventArgs cMsg = new ControllerSendMsgEventArgs().With(x =>
                {
                    x.Header = msgHeaderFactory();
                    x.Header.SenderID = 0x03000000;
                    x.Header.CommandID = (int)MSGCOMMAND_T2S.CONTROLLER_PASSWORD_REPLY;
                    x.Header.Priority = MsgHeader.PRIORITY_HIGHEST;
                    x.Header.Arg1 = inMsg.OperatorId.GetByteArrayFromValue();
                    x.Header.Arg2 = ((uint)inMsg.Level).GetByteArrayFromValue();
                    // Arg2 carries the access level and Arg3 the name's length in characters,
                    // marking where the name ends inside the combined UTF-16 name-plus-password
                    // data. For example, name "Ann" with password "12" gives Arg3 = 3 and 10 data
                    // bytes.
                    x.Header.Arg3 = inMsg.Name.Length.GetByteArrayFromValue();

                    x.Data = Encoding.Unicode.GetBytes(inMsg.Name + inMsg.Password);
                    if (x.Data != null) x.Header.MsgLen += (ushort)x.Data.Length;

                    x.IP = IP;
                    x.Port = arg.Port;
                    x.Priority = x.Header.Priority;
                    x.ClientType = ClientType;
                    x.ToInQueue = true;
                    x.Filter = FilterBuilder.BuildFilter(OrgId, inMsg.ControllerId.ToString(), CLIENT_TYPE.CONTROLLER);
                });

                OnTerminalSendMsgEvent(cMsg);
            }

            return await Task.FromResult(outArg);
        }

        protected async Task<TerminalSendMsgEventArgs> HandleJobCardsList(TerminalWebSocketRecvMsgEventArgs arg)
        {
            JobCardsListMessage inMsg = (JobCardsListMessage)arg.Message;

            TerminalSendMsgEventArgs outArg = null;

            if (inMsg.Sequence > m_LastJoinCounter)
            {
                StringBuilder sb = new StringBuilder();
                // Each job card becomes one NUL-terminated record of six @-separated fields, with
                // a text ID looked up for each card in turn. For example, text ID 7, card JC1,
                // mold M1 and progress 50 of 100 give 7@JC1@M1@JC1@50@100 followed by NUL.
                foreach (var kv in inMsg.Data)
                {
                    JobCard jc = kv.Value;
                    int textId = await textService.GetTextId(jc.JobCardId).ConfigureAwait(false);
                    sb.AppendFormat("{0}@{1}@{2}@{3}@{4}@{5}\0", textId, jc.JobCardId, jc.MoldId, jc.JobCardId, jc.Progress, jc.Total);
                }

                ControllerSendMsgEventArgs cMsg = new ControllerSendMsgEventArgs().With(x =>
                {
                    x.Header = msgHeaderFactory();
                    x.Header.SenderID = 0x03000000;
                    x.Header.CommandID = (int)MSGCOMMAND_T2S.CONTROLLER_JOBCARDLIST_REPLY;
                    x.Header.Priority = MsgHeader.PRIORITY_HIGHEST;
                    x.Header.Arg1 = inMsg.ControllerId.GetByteArrayFromValue();
                    // Arg2 holds the number of entries, matching the number of records in the
                    // payload.
                    x.Header.Arg2 = inMsg.Data.Count.GetByteArrayFromValue();

                    x.Data = Encoding.Unicode.GetBytes(sb.ToString());
                    if (x.Data != null) x.Header.MsgLen += (ushort)x.Data.Length;

                    x.IP = IP;
                    x.Port = arg.Port;
                    x.Priority = x.Header.Priority;
                    x.ClientType = ClientType;
                    x.ToInQueue = true;
                    x.Filter = FilterBuilder.BuildFilter(OrgId, inMsg.ControllerId.ToString(), CLIENT_TYPE.CONTROLLER);
                });

                OnTerminalSendMsgEvent(cMsg);
            }

            return await Task.FromResult(outArg);
        }

        /// <summary>
        /// Builds a keep-alive addressed to this terminal's own IP and Port.
        /// </summary>
        protected TerminalSendMsgEventArgs FireAlive()
        {
            var outArg = new TerminalSendMsgEventArgs().With(x =>
            {
                x.Message = new AliveMessage();

                x.IP = IP;
                x.Port = Port;
                x.Priority = MsgHeader.PRIORITY_NORMAL;
                x.ClientType = ClientType;
                x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
            });
            return outArg;
        }

        protected TerminalSendMsgEventArgs RedirectMessageToClient(TerminalWebSocketRecvMsgEventArgs arg)
        {
            var outArg = new TerminalSendMsgEventArgs().With(x =>
            {
                x.Message = arg.Message;

                x.IP = IP;
                x.Port = Port;
                // The forwarded message keeps its original priority and goes to this terminal's IP
                // and Port.
                x.Priority = arg.Priority;
                x.ClientType = ClientType;
                x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
            });
            return outArg;
        }

        [SubscribesTo("InMessageToClient")]
        public void HandleEvent(object sender, RecvMsgEventArgs e)
        {
            if (e is TerminalWebSocketRecvMsgEventArgs)
            {
                // Waits for processing to finish, so the publishing call does not return until any
                // reply has been published.
                this.ProcessInMsg((TerminalWebSocketRecvMsgEventArgs)e).Wait();
            }
            else
            {
                log.Info("Wrong message type send to Terminal [{0}:{1}] from [{2}:{3}]", IP, Port, e.IP, e.Port);
            }
        }

        /// <summary>
        /// Sends one Alive as soon as the terminal is set up, before any timer tick.
        /// </summary>
        public void Initialize() => OnTerminalSendMsgEvent(FireAlive());

        [SubscribesTo("ServerTimerTick")]
        public void HandleEvent(object sender, ServerTimerEventArgs e)
        {
            // Counts ticks down: with SEND_ALIVE_COUNTER = 3, ticks 1 and 2 send nothing, tick 3
            // sends an Alive, and the count restarts at 3.
            m_SendAliveCount--;
            if (m_SendAliveCount < 1)
            {
                OnTerminalSendMsgEvent(FireAlive());
                m_SendAliveCount = SEND_ALIVE_COUNTER;
            }
        }

        protected virtual void OnTerminalSendMsgEvent(SendMsgEventArgs arg)
        {
            // With no subscriber attached, the message is dropped without notice.
            TerminalSendMsgEvent?.Invoke(this, arg);
        }

        public void HandleReconnect()
        {
            // Drops the subscriptions and restores the default organization, so the terminal must
            // Join again. m_LastJoinCounter is kept, so later requests are still compared with the
            // previous Join's sequence.
            Filters = Filters.None;
            OrgId = userService.defaultOrgId;
        }
    }
}
