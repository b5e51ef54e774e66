/*
 * Runs the server side of one machine-controller connection. Decoded socket messages enter through
 * HandleEvent and ProcessInMsg, which check the command ID and pass the message to one handler per
 * command. Each handler updates this object's state (identity, modes, operator, mold, settings,
 * cycle data), publishes messages for terminals and other subscribers, writes to the cache and
 * cloud store services, and may return one reply that ProcessInMsg publishes to the controller.
 * JOIN must succeed first: it sets the nonzero SerialId that opens the gate for other commands and
 * creates the nested controller-type object that most later handlers call. A server timer tick
 * drives two countdowns, one for sending ALIVE and one for declaring the connection silent. The
 * nested controller-type classes hold what differs between controller families: text encoding,
 * mold stream layout, name and value mapping, user level mapping and alive interval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using welveTo.Services;
using Utils;

namespace welveTo
{  
    /// <summary>
    /// Receives socket messages on the "InMessageToClient" topic and timer ticks on
    /// "ServerTimerTick". All outgoing traffic leaves through the six published events. Replies to
    /// the controller and messages for terminals both go through ControllerSendMsgEvent and differ
    /// only in their argument type and filter.
    /// </summary>
    public class Controller : BaseDO, IController, IEventFilter, ISubscriber<RecvMsgEventArgs>, ISubscriber<ServerTimerEventArgs>
    {
        //==============================
        // Dependency Injection

        protected readonly IConfig config;

        /// <summary>
        /// Used only to check, for ACTION_CHANGE, whether any connected terminal of this
        /// organisation asked for action messages.
        /// </summary>
        protected readonly ICore core;

        /// <summary>
        /// Persistence for the JOIN record, organisation settings, stored molds, mold lists and job
        /// mode names and countable flags.
        /// </summary>
        protected readonly IDataStoreService dataStore;

        /// <summary>
        /// Supplies the default organisation ID at construction and looks up system users by
        /// password in HandlePasswordLevelRequest.
        /// </summary>
        protected readonly IUserService userService;

        /// <summary>
        /// Receives a history record for joins, disconnects, alarms, cycle data, audits, mode
        /// changes, operator changes, molds and job card changes. Most records carry the event time
        /// converted by ConvertToControllerTime.
        /// </summary>
        protected readonly ICloudStoreService cloudStoreService;

        /// <summary>
        /// Keeps a per-SerialId copy of this controller's public state, field by field. Each
        /// handler updates the cache fields its own change touches.
        /// </summary>
        protected readonly ICacheService cacheService;
        
        /// <summary>
        /// Wraps the injected header factory. Each header it produces gets the message time for the
        /// current TimeZoneOffset, a fixed sender ID and normal priority. Callers raise the
        /// priority afterwards where needed.
        /// </summary>
        protected readonly Func<IMsgHeader> msgHeaderFactory;

        /// <summary>
        /// Produces reply arguments stamped with the TimeZoneOffset that is current when the
        /// factory is called.
        /// </summary>
        protected readonly Func<ControllerSendMsgEventArgs> controllerSendMsgFactory;

        /// <summary>
        /// Number of timer ticks between ALIVE messages sent to the controller. It is not readonly
        /// because HandleJOIN may lower it to the controller type's MaximumAliveInterval.
        /// </summary>
        protected int SEND_ALIVE_COUNTER;

        /// <summary>
        /// Number of timer ticks the controller may stay silent before a timeout is raised. ALIVE,
        /// a successful JOIN and an accepted SHUTDOWN reset the countdown to this value.
        /// </summary>
        protected readonly int RECV_ALIVE_COUNTER;

        //==============================

        //==============================
        //ICtronller
        #region Interface IController

        [SimpleEventBroker.Publishes("ClientSendMsg")]
        public event EventHandler<SendMsgEventArgs> ControllerSendMsgEvent;

        /// <summary>
        /// Raised from a thread-pool task started by the timer handler, so subscribers never run on
        /// the timer's own thread.
        /// </summary>
        [SimpleEventBroker.Publishes("ClientTimeout")]
        public event EventHandler<ClientTimeoutEventArgs> ClientTimeoutEvent;
        
        /// <summary>
        /// Carries a fresh ControllerInfo snapshot of this object. Some handlers also set Field to
        /// the one property that changed, and others leave it unset after a broad update.
        /// </summary>
        [SimpleEventBroker.Publishes("NewControllerInfo")]
        public event EventHandler<UpdateControllerEventArgs> UpdateControllerEvent;

        /// <summary>
        /// Raised only by AUDIT_TRAIL handling, with the mapped setting name and its scaled new
        /// value.
        /// </summary>
        [SimpleEventBroker.Publishes("UpdateControllerSetting")]
        public event EventHandler<UpdateControllerSettingEventArgs> UpdateControllerSettingEvent;

        /// <summary>
        /// Raised for every ALARMRAISED that has a payload. State is true when the alarm value is
        /// nonzero.
        /// </summary>
        [SimpleEventBroker.Publishes("ControllerAlarm")]
        public event EventHandler<ControllerAlarmEventArgs> ControllerAlarmEvent;

        /// <summary>
        /// Raised after each accepted CYCLE_DATA. Data is the live read-only view, not a snapshot,
        /// so it changes when the next cycle arrives.
        /// </summary>
        [SimpleEventBroker.Publishes("ControllerCycleData")]
        public event EventHandler<ControllerCycleDataEventArgs> ControllerCycleDataEvent;

        /// <summary>
        /// Constant identity used when building filters that address this connection.
        /// </summary>
        public CLIENT_TYPE ClientType
        {
            get
            {
                return CLIENT_TYPE.CONTROLLER;
            }
        }

        /// <summary>
        /// Text form of SerialId, used as the prefix in log lines. It reads "0" until JOIN assigns
        /// a serial.
        /// </summary>
        public string ID
        {
            get
            {
                return SerialId.ToString();
            }
        }

        /// <summary>
        /// Starts from the configuration value. HandleJOIN overwrites it with the organisation's
        /// setting when DatabaseVersion is above 1 and the organisation record is found.
        /// </summary>
        protected bool m_RestrictMoldsToJobCards = false;
        /// <summary>
        /// True when molds are restricted by configuration or organisation, or when a terminal has
        /// supplied at least one job card. It controls mold list pruning in HandleMoldListReq and
        /// the job card checks in HandleMoldReq.
        /// </summary>
        public bool IsUnderJobCardControl
        {
            get
            {
                return m_RestrictMoldsToJobCards || m_JobCardDict.Count > 0;
            }
        }

        /// <summary>
        /// The operator currently logged in at the controller. Its Level and ID are what
        /// PWDLEVEL_REPLY reports back to the controller.
        /// </summary>
        protected class Operator
        {
            public uint ID { get; set; } = 0;
            public string Name { get; set; } = "";
            public string Password { get; set; } = "";
            public int Level { get; set; } = 0;
            public bool IsiChenPassword { get; set; } = true;
            public bool AutomaticAllowed { get; set; } = true;

            /// <summary>
            /// Restores the initializer defaults, so a cleared operator reports ID 0, level 0 and
            /// an empty name in any reply built afterwards.
            /// </summary>
            public void Clear()
            {
                ID = 0;
                Level = 0;
                Name = "";
                Password = "";
                IsiChenPassword = true;
                AutomaticAllowed = true;
            }
        }

        /// <summary>
        /// One instance is mutated in place for the object's lifetime. Handlers that clear or fill
        /// it change what OperatorId returns everywhere.
        /// </summary>
        protected readonly Operator m_User = new Operator();
        public uint OperatorId
        {
            get
            {
                return m_User?.ID ?? 0;
            }
        }

        // This is NULL if there is no active job card.
        public string JobCardId
        {
            get;
            // Assigned only by JOBCARD_CHANGE handling, from the trimmed job card number. A blank
            // number stores null.
            protected set;
        } = null;

        // This is NULL if MoldName is not available.
        public string MoldName
        {
            get;
            // Set from the STATUS_REPLY payload, from a received MOLDDATA and from a job card
            // change. A blank or whitespace name is stored as null, except in MOLDDATA, which
            // rejects blank names before assigning.
            protected set;
        } = null;

        /// <summary>
        /// Taken from Arg3 of JOIN. Most handlers only apply a message's effects when its header
        /// SessionID equals this value, so messages from an earlier session are ignored.
        /// </summary>
        public uint SessionId
        {
            get;
            protected set;
        } = 0;

        /// <summary>
        /// Server-local time of the last successful JOIN. It is sent to terminals in the status
        /// snapshot and written to the cache.
        /// </summary>
        public DateTime LastConnectionTime
        {
            get;
            protected set;
        } = new DateTime();
                
        /// <summary>
        /// JOIN assigns SerialId from Arg1. A zero serial makes JOIN answer nothing and leaves this
        /// false, so ProcessInMsg keeps rejecting ordinary commands.
        /// </summary>
        public bool HasJoined
        {
            get
            {
                return (SerialId != 0);
            }
        }

        /// <summary>
        /// Stays UNKNOWN until a LANGUAGE_UPDATE with a matching session arrives.
        /// </summary>
        public LANGUAGE Language
        {
            get;
            protected set;
        } = LANGUAGE.UNKNOWN;

        /// <summary>
        /// Changed by STATUS_REPLY, OPMODE_CHANGE and SHUTDOWN handling. Values cast from the
        /// header must exist in OpModeMapping, or OP_Opmode throws.
        /// </summary>
        public OPMODE OpMode
        {
            get;
            protected set;
        } = OPMODE.UNKNOWN;

        /// <summary>
        /// Changed by STATUS_REPLY, JOBMODE_CHANGE and SHUTDOWN handling. Values cast from the
        /// header must exist in JobModeMapping for OP_Jobmode to work.
        /// </summary>
        public JOBMODE JobMode
        {
            get;
            protected set;
        } = JOBMODE.UNKNOWN;

        /// <summary>
        /// Zero means not joined. The serial is also the key for every cache field and for the data
        /// store records.
        /// </summary>
        public uint SerialId
        {
            get;
            protected set;
        } = 0;
        
        /// <summary>
        /// Replaced at JOIN by the name stored for this controller in the data store.
        /// </summary>
        public string DisplayId
        {
            get;
            protected set;
        } = "Dummy";

        /// <summary>
        /// The `as` cast returns the same dictionary object, so holders of this view see later
        /// cycles overwrite it.
        /// </summary>
        public IReadOnlyDictionary<string, double> LastCycleData
        {
            get
            {
                return m_LastCycleData as IReadOnlyDictionary<string, double>;
            }
        }

        /// <summary>
        /// Uses case-insensitive keys. Each CYCLE_DATA that passes both count checks clears it and
        /// refills it. A rejected message leaves the previous cycle in place.
        /// </summary>
        protected readonly IDictionary<string, double> m_LastCycleData = new Dictionary<string, double>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Header counter of the last STATUS_REPLY. SHUTDOWN, OPMODE_CHANGE and JOBMODE_CHANGE only
        /// take effect when their own counter is greater, so a change numbered at or below the last
        /// status snapshot cannot undo it. BeginShutdown uses this value plus one to pass that
        /// check.
        /// </summary>
        protected ulong m_LastStatusUpdateCounter = 0;

        /// <summary>
        /// Counts down once per timer tick. When it drops below 1 after JOIN, an ALIVE is sent and
        /// the countdown restarts.
        /// </summary>
        protected int m_SendAliveCount = 0;

        /// <summary>
        /// Counts down once per timer tick, but only while joined. Reaching zero raises
        /// ClientTimeoutEvent.
        /// </summary>
        protected int m_ReceiveAliveCount = 0;

        /// <summary>
        /// Taken from the ASCII JOIN payload. For the Ai family it is cut at the first '@'.
        /// </summary>
        public string Model
        {
            get;
            protected set;
        } = "Unknown";

        /// <summary>
        /// Decoded from JOIN Arg2. For the Ai family the major number is masked to its low four
        /// bits.
        /// </summary>
        public Version Version
        {
            get;
            protected set;
        } = new Version(0, 0, 0);

        /// <summary>
        /// Set at JOIN from the controller type. It is refreshed after MOLD_SUMMARY_INFO_REPLY,
        /// because Ai types only learn their firmware by inspecting mold data.
        /// </summary>
        public string Firmware
        {
            get;
            protected set;
        } = "";

        /// <summary>
        /// Copied from the controller type at JOIN. The base type reports null, which becomes an
        /// empty string.
        /// </summary>
        public string ProgramId
        {
            get;
            protected set;
        } = "";

        /// <summary>
        /// Same view-over-the-field pattern as LastCycleData: callers see later rebuilds and audit
        /// updates.
        /// </summary>
        public IReadOnlyDictionary<string, double> Settings
        {
            get
            {
                return m_Settings as IReadOnlyDictionary<string, double>;
            }
        }

        /// <summary>
        /// Uses case-insensitive keys. Each accepted MOLD_SUMMARY_INFO_REPLY clears and rebuilds
        /// it. AUDIT_TRAIL updates only keys that are already present.
        /// </summary>
        protected readonly IDictionary<string, double> m_Settings = new Dictionary<string, double>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Holds the user service default until JOIN replaces it with the stored controller's
        /// organisation. Terminal-bound messages are filtered by this value, so they reach that
        /// organisation's terminals.
        /// </summary>
        public string OrgId
        {
            get;
            protected set;
        } = "";

        /// <summary>
        /// Address of the socket this object serves. Together with Port and ClientType it builds
        /// the filter that routes replies back to this controller.
        /// </summary>
        public string IP
        {
            get;
            protected set;
        } = "";

        /// <summary>
        /// Remote port of this connection. Some replies use arg.Port and others use this field.
        /// Both come from the same socket when the message came from the controller.
        /// </summary>
        public int Port
        {
            get;
            protected set;
        } = 0;

        /// <summary>
        /// Starts as the server's own UTC offset at construction. JOIN replaces it with the
        /// controller record's offset in hours, or else the organisation's. For example, a stored
        /// 5.5 becomes +05:30. Header times, cloud timestamps and mold list dates all depend on it.
        /// </summary>
        public TimeSpan TimeZoneOffset
        {
            get;
            protected set;
        } = DateTimeOffset.Now.Offset;

        #endregion Interface IController
        //==============================

        //==============================
        #region Interface Translation

        private static readonly IReadOnlyDictionary<LANGUAGE, iChen.OpenProtocol.Languages> OpLanguageMapping = new Dictionary<LANGUAGE, iChen.OpenProtocol.Languages>
        {
            { LANGUAGE.UNKNOWN   , iChen.OpenProtocol.Languages.NULL }
          , { LANGUAGE.EN  , iChen.OpenProtocol.Languages.EN }
          , { LANGUAGE.B5  , iChen.OpenProtocol.Languages.TC }
          , { LANGUAGE.GB  , iChen.OpenProtocol.Languages.CN }
          , { LANGUAGE.FR  , iChen.OpenProtocol.Languages.FR }
          , { LANGUAGE.DE  , iChen.OpenProtocol.Languages.DE }
          , { LANGUAGE.IT  , iChen.OpenProtocol.Languages.IT }
          , { LANGUAGE.ES  , iChen.OpenProtocol.Languages.ES }
          , { LANGUAGE.PT  , iChen.OpenProtocol.Languages.PT }
          , { LANGUAGE.JA  , iChen.OpenProtocol.Languages.JP }
        };

        /// <summary>
        /// The indexer throws KeyNotFoundException for a language missing from the table. Inside a
        /// handler, ProcessInMsg catches and logs that exception.
        /// </summary>
        public iChen.OpenProtocol.Languages OP_Language
        {
            get
            {
                return OpLanguageMapping[Language];
            }
        }

        /// <summary>
        /// Translates the controller's operating modes to protocol values. A mode number from a
        /// header that has no entry here makes OP_Opmode and the cloud writes throw.
        /// </summary>
        private static readonly IReadOnlyDictionary<OPMODE, iChen.OpenProtocol.OpModes> OpModeMapping = new Dictionary<OPMODE, iChen.OpenProtocol.OpModes>
        {
            { OPMODE.AUTO    , iChen.OpenProtocol.OpModes.Auto }
          , { OPMODE.SEMIAUTO, iChen.OpenProtocol.OpModes.SemiAuto }
          , { OPMODE.MANUAL  , iChen.OpenProtocol.OpModes.Manual }
          , { OPMODE.OFFLINE , iChen.OpenProtocol.OpModes.Offline }
          , { OPMODE.OTHERS  , iChen.OpenProtocol.OpModes.Others }
          , { OPMODE.UNKNOWN , iChen.OpenProtocol.OpModes.NULL }
        };

        /// <summary>
        /// Used for terminal messages, cache fields and cloud records wherever the protocol value
        /// is needed.
        /// </summary>
        public iChen.OpenProtocol.OpModes OP_Opmode
        {
            get
            {
                return OpModeMapping[OpMode];
            }
        }

        /// <summary>
        /// Only job modes listed here can be reported. HandleJobModeChange and HandleStatusReply
        /// look up the raw header value after storing it.
        /// </summary>
        private static readonly IReadOnlyDictionary<JOBMODE, iChen.OpenProtocol.JobModes> JobModeMapping = new Dictionary<JOBMODE, iChen.OpenProtocol.JobModes>
        {
            { JOBMODE.UNKNOWN , iChen.OpenProtocol.JobModes.NULL }
          , { JOBMODE.ID01  , iChen.OpenProtocol.JobModes.ID01 }
          , { JOBMODE.ID02  , iChen.OpenProtocol.JobModes.ID02 }
          , { JOBMODE.ID03  , iChen.OpenProtocol.JobModes.ID03 }
          , { JOBMODE.ID04  , iChen.OpenProtocol.JobModes.ID04 }
          , { JOBMODE.ID05  , iChen.OpenProtocol.JobModes.ID05 }
          , { JOBMODE.ID06  , iChen.OpenProtocol.JobModes.ID06 }
          , { JOBMODE.ID07  , iChen.OpenProtocol.JobModes.ID07 }
          , { JOBMODE.ID08  , iChen.OpenProtocol.JobModes.ID08 }
          , { JOBMODE.ID09  , iChen.OpenProtocol.JobModes.ID09 }
          , { JOBMODE.ID10  , iChen.OpenProtocol.JobModes.ID10 }
          , { JOBMODE.ID11  , iChen.OpenProtocol.JobModes.ID11 }
          , { JOBMODE.ID12  , iChen.OpenProtocol.JobModes.ID12 }
          , { JOBMODE.ID13  , iChen.OpenProtocol.JobModes.ID13 }
          , { JOBMODE.ID14  , iChen.OpenProtocol.JobModes.ID14 }
          , { JOBMODE.ID15  , iChen.OpenProtocol.JobModes.ID15 }
          , { JOBMODE.OFFLINE, iChen.OpenProtocol.JobModes.Offline }
        };

        /// <summary>
        /// Also keys dataStore.GetJobModeCountable when the controller type has no countable rule
        /// of its own.
        /// </summary>
        public iChen.OpenProtocol.JobModes OP_Jobmode
        {
            get
            {
                return JobModeMapping[JobMode];
            }
        }

        /// <summary>
        /// Lookup is by the exact Type, not the family's CanonicalType. An Ai object whose Type is
        /// refined after mold detection therefore reports the refined protocol type.
        /// </summary>
        private static readonly IReadOnlyDictionary<CONTROLLERTYPE, iChen.OpenProtocol.ControllerTypes> ControllerTypeMapping = new Dictionary<CONTROLLERTYPE, iChen.OpenProtocol.ControllerTypes>
        {
            { CONTROLLERTYPE.Ai_01  , iChen.OpenProtocol.ControllerTypes.Ai_01 }
          , { CONTROLLERTYPE.Ai_02  , iChen.OpenProtocol.ControllerTypes.Ai_02 }
          , { CONTROLLERTYPE.Ai_11  , iChen.OpenProtocol.ControllerTypes.Ai_11 }
          , { CONTROLLERTYPE.Ai_12  , iChen.OpenProtocol.ControllerTypes.Ai_12 }
          , { CONTROLLERTYPE.CPC_60   , iChen.OpenProtocol.ControllerTypes.CPC_60 }
          , { CONTROLLERTYPE.MPC_60   , iChen.OpenProtocol.ControllerTypes.MPC_60 }
          , { CONTROLLERTYPE.CDC2KWin   , iChen.OpenProtocol.ControllerTypes.CDC2K }
          , { CONTROLLERTYPE.CDC3000   , iChen.OpenProtocol.ControllerTypes.CDC3000 }
          , { CONTROLLERTYPE.NewAge , iChen.OpenProtocol.ControllerTypes.NewAge }
          , { CONTROLLERTYPE.CBmold_300   , iChen.OpenProtocol.ControllerTypes.CBmold_300 }
          , { CONTROLLERTYPE.CBmold_800   , iChen.OpenProtocol.ControllerTypes.CBmold_800 }
          , { CONTROLLERTYPE.SPS3300   , iChen.OpenProtocol.ControllerTypes.SPS3300 }
          , { CONTROLLERTYPE.UNKNOWN  , iChen.OpenProtocol.ControllerTypes.NULL }
        };

        /// <summary>
        /// Written to the data store at JOIN and rewritten to the cache after mold summary
        /// detection, since detection can change Type.
        /// </summary>
        public iChen.OpenProtocol.ControllerTypes OP_ControllerType
        {
            get
            {
                return ControllerTypeMapping[ControllerType];
            }
        }

        #endregion Interface Translation
        //==============================

        //==============================
        #region Controller Type and Characteristics

        private IControllerType m_ControllerType = null;

        /// <summary>
        /// Reports UNKNOWN until JOIN creates the type object. Afterwards it reports that object's
        /// Type, which Ai can change during DetectMoldDataModel.
        /// </summary>
        public CONTROLLERTYPE ControllerType
        {
            get
            {
                return m_ControllerType?.Type ?? CONTROLLERTYPE.UNKNOWN;
            }
        }

        /// <summary>
        /// Null before JOIN. Every handler that encodes or decodes text with it therefore depends
        /// on a successful JOIN having created the type object.
        /// </summary>
        public Encoding TextEncoding
        {
            get
            {
                return m_ControllerType?.TextEncoding;
            }
        }

        /// <summary>
        /// Bytes per character for lengths the controller states in characters. A mold name length
        /// of 6 becomes 12 bytes for a type of width 2 and 6 bytes for width 1. It is 0 before
        /// JOIN.
        /// </summary>
        public uint TextCharacterWidth
        {
            get
            {
                return m_ControllerType?.TextCharacterWidth ?? 0;
            }
        }

        #endregion Controller Type and Characteristis
        //==============================

        //==============================
        #region Job Card - used by CDC2000

        protected class JobCardInfo
        {
            /// <summary>
            /// Filled from a terminal's job card list reply, one record per '@'-separated line of
            /// six fields: ID, number, mold name, an unused field, progress and total.
            /// </summary>
            public int JobCardId { get; set; }
            public string JobCardNum { get; set; }
            public string MoldName { get; set; }
            public int Progress { get; set; }
            public int Total { get; set; }
        }

        /// <summary>
        /// Keyed by JobCardId. It is cleared and refilled by each accepted
        /// CONTROLLER_JOBCARDLIST_REPLY. Any entry turns on IsUnderJobCardControl, and
        /// JOBCARD_CHANGE, JOBCARD_REQ and job-card-controlled MOLD_REQ look IDs up here.
        /// </summary>
        protected readonly IDictionary<int, JobCardInfo> m_JobCardDict = new Dictionary<int, JobCardInfo>();

        #endregion Job Card
        //==============================

        //==============================
        #region Mold Code - used by Ai02

        protected string m_AiKey = "";

        #endregion Mold Code
        //==============================

        private enum JOINSTATE : int
        {
            /// <summary>
            /// The numeric value goes into JOIN_REPLY Arg1. Only OK is ever sent, because
            /// HandleJOIN returns before building a reply in any other state.
            /// </summary>
            OK = 1,
            Invalid = 4,
            Disabled = 8,
        }

        /// <summary>
        /// Stores the services and the connection endpoint, and starts both alive countdowns full.
        /// The controller type stays null until JOIN.
        /// </summary>
        public Controller(ILogger log, IConfig config, ICore core, [Unity.Dependency("New")] Func<MsgHeader> msgHeaderFactory, string ip, int port, IDataStoreService dataStoreService, IUserService userService, ICloudStoreService cloudStoreService, ICacheService cacheService)
            : base(log)
        {
            //==============================
            // Dependency Injection
            
            this.config = config;
            this.core = core;
            // Read once from configuration. HandleJOIN may later lower the send interval for a
            // specific controller type.
            SEND_ALIVE_COUNTER = config.SendAliveCounter;
            RECV_ALIVE_COUNTER = config.RecvAliveCounter;
            m_SendAliveCount = SEND_ALIVE_COUNTER;
            m_ReceiveAliveCount = RECV_ALIVE_COUNTER;
            dataStore = dataStoreService;
            this.userService = userService;
            this.cloudStoreService = cloudStoreService;
            this.cacheService = cacheService;
            // The lambda reads TimeZoneOffset each time it runs, so headers created after JOIN
            // carry the controller's zone rather than the one in effect at construction.
            this.msgHeaderFactory = () => msgHeaderFactory().With(x =>
            {
                x.SetMessageTime(TimeZoneOffset);
                x.SenderID = 0x01000000;
                x.Priority = MsgHeader.PRIORITY_NORMAL;
            });
            // Same late read of TimeZoneOffset as the header factory, for the outgoing argument
            // object.
            controllerSendMsgFactory = () => new ControllerSendMsgEventArgs().With(x => x.TimeZoneOffset = TimeZoneOffset);

            //==============================
            #region Initialization

            IP = ip;
            Port = port;
            OrgId = userService.defaultOrgId; // This should be updated in the join method.
            // The organisation setting can replace this during JOIN when DatabaseVersion is above
            // 1.
            m_RestrictMoldsToJobCards = config.RestrictMoldsToJobCards;

            #endregion Initialization
            //==============================
        }

        /// <summary>
        /// Treats a controller wall-clock time as local to the controller's zone. For example,
        /// 08:00 with offset +02:00 becomes 08:00+02:00. DateTimeOffset throws ArgumentException
        /// when time has Kind Utc with a nonzero offset, or Kind Local with an offset different
        /// from the server's.
        /// </summary>
        protected DateTimeOffset ConvertToControllerTime(DateTime time) => new DateTimeOffset(time, TimeZoneOffset);
        /// <summary>
        /// Converts a controller wall-clock time to server local time. For example, 08:00 at +02:00
        /// is 06:00 UTC, which on a server at +08:00 returns 14:00. The result is the DateTime part
        /// only, without an offset.
        /// </summary>
        protected DateTime ConvertToLocalTime(DateTime time) => new DateTimeOffset(time, TimeZoneOffset).ToLocalTime().DateTime;    

        //==============================
        //Core Controller Process Function

        private static HashSet<int> ValidControllerMessageIDs = null;
        /// <summary>
        /// Builds the set of MSGCOMMAND_C2S values on first use, inside a lock so concurrent first
        /// calls create it once. Later calls read the finished set outside the lock.
        /// </summary>
        public static bool IsValidControllerMessageID(int command)
        {
            lock (typeof(Controller))
            {
                if (ValidControllerMessageIDs == null) ValidControllerMessageIDs = new HashSet<int>(Enum.GetValues(typeof(MSGCOMMAND_C2S)) as int[]);
            }
            return ValidControllerMessageIDs.Contains(command);
        }

        private static HashSet<int> ValidTerminalMessageIDs = null;
        /// <summary>
        /// Same lazy set for MSGCOMMAND_T2S. It lets ProcessInMsg tell terminal commands apart from
        /// unknown IDs.
        /// </summary>
        public static bool IsValidTerminalMessageID(int command)
        {
            lock (typeof(Controller))
            {
                if (ValidTerminalMessageIDs == null) ValidTerminalMessageIDs = new HashSet<int>(Enum.GetValues(typeof(MSGCOMMAND_T2S)) as int[]);
            }
            return ValidTerminalMessageIDs.Contains(command);
        }

        /// <summary>
        /// Central dispatcher. It enforces the JOIN gate, awaits the matching handler and publishes
        /// that handler's reply, if any. State changes, terminal messages, cache and cloud writes
        /// happen inside the handlers themselves, before the reply is published.
        /// </summary>
        public async System.Threading.Tasks.Task ProcessInMsg(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;

            // ALIVE is left out of debug logging. In the format string, {2} takes the hex ID and
            // {3} the enum name.
            if (header.CommandID != (int)MSGCOMMAND_C2S.ALIVE) log.Debug(header.CommandID == (int)MSGCOMMAND_C2S.JOIN, "Controller {0}:{1} Command {3} [{2:X4}]", IP, Port, header.CommandID, (MSGCOMMAND_C2S)header.CommandID);
            ControllerSendMsgEventArgs outMsg = null;
            
            // Before JOIN sets a serial, only JOIN, ALIVE and JOBMODE_LIST_REQ are processed.
            // Anything else is logged and dropped without a reply.
            if (!HasJoined)
            {
                switch ((MSGCOMMAND_C2S)header.CommandID)
                {
                    case MSGCOMMAND_C2S.JOIN:
                    case MSGCOMMAND_C2S.ALIVE:
                    case MSGCOMMAND_C2S.JOBMODE_LIST_REQ:
                        break;
                    default:
                        log.Error("Controller {0}:{1} has not JOIN'ed. Ignoring Command {3} [{2:X4}]", IP, Port, header.CommandID, (MSGCOMMAND_C2S)header.CommandID);
                        return;
                }
            }

            // Any exception from a handler, such as a parse failure or a missing mapping key, is
            // logged here. The message produces no reply, and the connection keeps processing
            // later messages.
            try
            {
                switch ((MSGCOMMAND_C2S)header.CommandID)
                {
                    case MSGCOMMAND_C2S.JOIN:
                        outMsg = await HandleJOIN(arg).ConfigureAwait(false);
                        break;
                    case MSGCOMMAND_C2S.ALIVE:
                        // Only refreshes the silence countdown. No reply is sent for ALIVE.
                        m_ReceiveAliveCount = RECV_ALIVE_COUNTER;
                        break;
                    case MSGCOMMAND_C2S.LANGUAGE_UPDATE:
                        outMsg = await HandleLanguageUpdate(arg).ConfigureAwait(false);
                        break;
                    case MSGCOMMAND_C2S.ALARMRAISED:
                        {
                            // The payload-carrying commands are guarded here against a null
                            // payload, because their handlers decode it without checking.
                            if (addInData == null)
                            {
                                log.Error("[{0}] No data for ALARMRAISED.", ID);
                                break;
                            }
                            outMsg = await HandleAlarmRaised(arg).ConfigureAwait(false);
                            break;
                        }

                    case MSGCOMMAND_C2S.SHUTDOWN:
                        {
                            // Read only for this log line. HandleShutdown decodes the same
                            // argument again for its own log.
                            uint nShutdownReasonID = header.Arg1.Get32BitsValueFromByteArray();
                            log.Info("[{0}] Command : SHUTDOWN, Reason Code = {1}", ID, nShutdownReasonID);
                            outMsg = await HandleShutdown(arg).ConfigureAwait(false);
                            break;
                        }

                    case MSGCOMMAND_C2S.PWDLEVEL_REQ:
                        outMsg = await HandlePasswordLevelRequest(arg).ConfigureAwait(false);
                        break;
                        
                    case MSGCOMMAND_C2S.MOLDDATA:
                        {
                            if (addInData == null)
                            {
                                log.Error("[{0}] No data for MOLDDATA.", ID);
                                break;
                            }
                            outMsg = await HandleMoldData(arg).ConfigureAwait(false);
                            break;
                        }
                    case MSGCOMMAND_C2S.MOLDDATALIST_REQ:
                        outMsg = await HandleMoldListReq(arg).ConfigureAwait(false);
                        break;
                        
                    case MSGCOMMAND_C2S.AUDIT_TRAIL:
                        {
                            if (addInData == null)
                            {
                                log.Error("[{0}] No data for AUDIT_TRAIL.", ID);
                                break;
                            }
                            outMsg = await HandleAuditTrail(arg).ConfigureAwait(false);
                            break;
                        }

                    case MSGCOMMAND_C2S.STATUS_REPLY:
                        outMsg = await HandleStatusReply(arg).ConfigureAwait(false);
                        break;

                    case MSGCOMMAND_C2S.CYCLE_DATA:
                        {
                            if (addInData == null)
                            {
                                log.Error("[{0}] No data for CYCLE_DATA.", ID);
                                break;
                            }
                            outMsg = await HandleCycleData(arg).ConfigureAwait(false);
                            break;
                        }
                        
                    case MSGCOMMAND_C2S.OPMODE_CHANGE:
                        outMsg = await HandleOpModeChange(arg).ConfigureAwait(false);
                        break;

                    case MSGCOMMAND_C2S.JOBMODE_CHANGE:
                        outMsg = await HandleJobModeChange(arg).ConfigureAwait(false);
                        break;
                        
                    case MSGCOMMAND_C2S.MOLD_SUMMARY_INFO_REPLY:
                        {
                            if (addInData == null)
                            {
                                log.Error("[{0}] No data for MOLD_SUMMARY_INFO_REPLY.", ID);
                                break;
                            }
                            outMsg = await HandleMoldSummaryInfoReply(arg).ConfigureAwait(false);
                            break;
                        }

                    case MSGCOMMAND_C2S.JOBMODE_LIST_REQ:
                        outMsg = await HandleJobModeListReq(arg).ConfigureAwait(false);
                        break;

                    case MSGCOMMAND_C2S.JOBCARD_LIST_REQ:
                        outMsg = await HandleJobCardListReq(arg).ConfigureAwait(false);
                        break;

                    case MSGCOMMAND_C2S.JOBCARD_REQ:
                        outMsg = await HandleJobCardReq(arg).ConfigureAwait(false);
                        break;

                    case MSGCOMMAND_C2S.MOLD_REQ:
                        outMsg = await HandleMoldReq(arg).ConfigureAwait(false);
                        break;

                    case MSGCOMMAND_C2S.ACTION_CHANGE:
                        {
                            // Action changes are forwarded only if at least one terminal of the
                            // same organisation has the Actions filter set. Otherwise nothing is
                            // built.
                            if (!core.Terminals
                                .Where(t => t.OrgId.Equals(OrgId, StringComparison.InvariantCultureIgnoreCase))
                                .Any(t => t.Filters.HasFlag(iChen.OpenProtocol.Filters.Actions))
                                )
                            {
                                log.Debug("[{0}] Controller blocks command {1} because there are no terminals connected with Actions filter.", ID, (MSGCOMMAND_C2S)header.CommandID);
                            }
                            else
                            {
                                outMsg = await HandleActionChange(arg).ConfigureAwait(false);
                            }
                            break;
                        }

                    // Accepted silently: no state change and no reply.
                    case MSGCOMMAND_C2S.CONVERT_PARAM:
                        break;

                    case MSGCOMMAND_C2S.JOBCARD_CHANGE:
                        outMsg = await HandleJobCardChange(arg).ConfigureAwait(false);
                        break;

                    case MSGCOMMAND_C2S.MSG_REPLY:
                        break;

                    default:
                        // IDs with no case above may belong to the terminal command set, which
                        // HandleTerminalMsg dispatches. Known controller IDs without a handler are
                        // only logged as not implemented.
                        if (IsValidTerminalMessageID(header.CommandID))
                        {
                            outMsg = await HandleTerminalMsg(arg).ConfigureAwait(false);
                        }
                        else if (IsValidControllerMessageID(header.CommandID))
                        {
                            log.Info("[{0}] Controller Command Not Implemented : {1}", ID, (MSGCOMMAND_C2S)header.CommandID);
                        }
                        else
                        {
                            log.Error("[{0}] Controller Command Unknown : {1:X4}", ID, header.CommandID);
                        }
                        break;
                }
                // Handlers that reply by publishing directly, or that send nothing, return null,
                // and nothing more goes out here.
                if (outMsg != null)
                {
                    log.Debug("[{0}] Sent Command Message for {2} [{1:X4}] to Output Queue.", ID, outMsg.Header.CommandID, (MSGCOMMAND_S2C)outMsg.Header.CommandID);
                    OnControllerSendMsgEvent(outMsg);
                }
            }
            catch (Exception e)
            {
                log.Error(e, "[{0}] Exception processing incoming message : Command {1:X4}", IP, header.CommandID);
            }
        }

        /// <summary>
        /// Handles terminal command IDs that arrive on this path. Each handler either returns a
        /// reply for the controller or returns null.
        /// </summary>
        protected async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleTerminalMsg(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;
            ControllerSendMsgEventArgs outMsg = null;

            switch ((MSGCOMMAND_T2S)header.CommandID)
            {
                case MSGCOMMAND_T2S.MOLD_SUMMARY_INFO_REQ:
                    outMsg = await HandleMoldSummaryInfoReq(arg).ConfigureAwait(false);
                    break;

                case MSGCOMMAND_T2S.CONTROLLER_PASSWORD_REPLY:
                    outMsg = await HandleControllerPasswordReply(arg).ConfigureAwait(false);
                    break;

                case MSGCOMMAND_T2S.CONTROLLER_JOBCARDLIST_REPLY:
                    outMsg = await this.HandleControllerJobCardsListReply(arg).ConfigureAwait(false);
                    break;

                default:
                    log.Error("[{0}] Terminal Command Unknown : {1:X4}", ID, header.CommandID);
                    break;
            }

            return outMsg;
        }

        /// <summary>
        /// Waits synchronously for ProcessInMsg, so the broker's delivering thread is held until
        /// the message finishes, including the cache and data store awaits inside it. Argument
        /// types other than the controller socket type are only logged.
        /// </summary>
        [SimpleEventBroker.SubscribesTo("InMessageToClient")]
        public void HandleEvent(object sender, RecvMsgEventArgs e)
        {
            if (e is ControllerSocketRecvMsgEventArgs)
            {
                ProcessInMsg((ControllerSocketRecvMsgEventArgs)e).Wait(); // BLOCK!
            }
            else
            {
                log.Info("Wrong message type send to Controller [{0}:{1}] from [{2}:{3}], skipped.", IP, Port, e.IP, e.Port);
            }
        }

        /// <summary>
        /// Sends one ALIVE immediately on connect, before any JOIN. The timer then sends later ones
        /// only after JOIN.
        /// </summary>
        public void Initialize()
        {
            OnControllerSendMsgEvent(CreateAliveMessage());
        }

        /// <summary>
        /// Runs the same path as a controller-initiated SHUTDOWN, with a fixed reason code.
        /// </summary>
        public async System.Threading.Tasks.Task Disconnect()
        {
            await BeginShutdown(101).ConfigureAwait(false);
        }

        /// <summary>
        /// Virtual, so derived controllers can change the keep-alive message. The filter built from
        /// IP, Port and ClientType sends it to this connection only.
        /// </summary>
        protected virtual ControllerSendMsgEventArgs CreateAliveMessage()
        {
            ControllerSendMsgEventArgs outMsg = controllerSendMsgFactory().With(x =>
            {
                x.Header = msgHeaderFactory();
                x.Header.CommandID = (int)MSGCOMMAND_S2C.ALIVE;
                x.Header.Priority = MsgHeader.PRIORITY_HIGHEST;
                x.IP = IP;
                x.Port = Port;
                x.Priority = x.Header.Priority;
                x.ClientType = ClientType;
                x.ControllerType = ControllerType;
                x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
            });
            return outMsg;
        }

        /// <summary>
        /// With SEND_ALIVE_COUNTER 5 after JOIN, the send count goes 4, 3, 2, 1, 0, and the tick
        /// that reaches 0 sends ALIVE and resets it to 5. Before JOIN the send count keeps falling
        /// without sending, so the first tick after JOIN sends at once.
        /// </summary>
        [SimpleEventBroker.SubscribesTo("ServerTimerTick")]
        public void HandleEvent(object sender, ServerTimerEventArgs e)
        {
            m_SendAliveCount--;

            // Silence is only timed while joined. Before JOIN the receive count stays at its
            // initial value and cannot trigger a timeout.
            if (HasJoined)
            {
                m_ReceiveAliveCount--;
                if (m_SendAliveCount < 1)
                {
                    OnControllerSendMsgEvent(CreateAliveMessage());
                    m_SendAliveCount = SEND_ALIVE_COUNTER;
                }
            }

            // With RECV_ALIVE_COUNTER 30, thirty ticks without ALIVE raise a timeout. The count is
            // then reset, so continued silence raises another timeout every thirty ticks.
            if (m_ReceiveAliveCount < 1)
            {
                // Subscribers run on a thread-pool task. The reset below happens without waiting
                // for them.
                Task.Run(() => OnClientTimeoutEvent(new ClientTimeoutEventArgs()
                {
                    IP = IP,
                    Port = Port
                }));
                m_ReceiveAliveCount = RECV_ALIVE_COUNTER;
            }
        }

        /// <summary>
        /// Each raise helper is virtual and uses a null-conditional invoke, so raising with no
        /// subscribers does nothing.
        /// </summary>
        protected virtual void OnControllerSendMsgEvent(SendMsgEventArgs arg)
        {
            ControllerSendMsgEvent?.Invoke(this, arg);
        }

        protected virtual void OnClientTimeoutEvent(ClientTimeoutEventArgs arg)
        {
            ClientTimeoutEvent?.Invoke(this, arg);
        }

        protected virtual void OnUpdateControllerEvent(UpdateControllerEventArgs arg)
        {
            UpdateControllerEvent?.Invoke(this, arg);
        }

        protected virtual void OnUpdateControllerSettingEvent(UpdateControllerSettingEventArgs arg)
        {
            UpdateControllerSettingEvent?.Invoke(this, arg);
        }

        protected virtual void OnControllerAlarmEvent(ControllerAlarmEventArgs arg)
        {
            ControllerAlarmEvent?.Invoke(this, arg);
        }

        protected virtual void OnControllerCycleDataEvent(ControllerCycleDataEventArgs arg)
        {
            ControllerCycleDataEvent?.Invoke(this, arg);
        }

        //==============================
        #region Controller Message Communication Handlers

        //==============================

        // SHUTDOWN
        protected virtual async System.Threading.Tasks.Task BeginShutdown(int reasonCode)
        {
            // Returns at once when already offline, so a Disconnect after a real SHUTDOWN, or a
            // repeated Disconnect, adds no second disconnect.
            if (OpMode == OPMODE.OFFLINE) return;

            // Builds a synthetic incoming SHUTDOWN carrying the current session and the last
            // status counter plus one, so the session and counter checks in HandleShutdown pass.
            // The message then runs through ProcessInMsg like one from the controller.
            var inMsg = new ControllerSocketRecvMsgEventArgs().With(
                x =>
                {
                    x.Header = msgHeaderFactory();
                    x.Header.SenderID = 0;
                    x.Header.SessionID = SessionId;
                    x.Header.Counter = m_LastStatusUpdateCounter + 1;
                    x.Header.CommandID = (int)MSGCOMMAND_C2S.SHUTDOWN;
                    x.Header.Priority = MsgHeader.PRIORITY_HIGHEST;
                    x.Header.Arg1 = reasonCode.GetByteArrayFromValue();
                    x.IP = IP;
                    x.Port = Port;
                    x.Priority = x.Header.Priority;
                    x.ClientType = ClientType;
                    x.ControllerType = ControllerType;
                }
            );
            await ProcessInMsg(inMsg).ConfigureAwait(false);
        }

        /// <summary>
        /// Marks the controller offline, logs out the operator, informs the organisation's
        /// terminals, updates the cache and raises a controller update. It never returns a reply to
        /// the controller.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleShutdown(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;
            ControllerSendMsgEventArgs outMsg = null;
            
            uint reasonCode = header.Arg1.Get32BitsValueFromByteArray();
            log.Debug("[{0}] Command : SHUTDOWN, Reason Code = {1}", ID, reasonCode);
            
            // A stale session, or a counter not above the last STATUS_REPLY, skips all state
            // changes. The cloud disconnect record below is still written.
            if (SessionId == header.SessionID && header.Counter > m_LastStatusUpdateCounter)
            {
                m_ReceiveAliveCount = RECV_ALIVE_COUNTER;
                // Both modes become OFFLINE, so BeginShutdown returns early from now on.
                OpMode = OPMODE.OFFLINE;
                JobMode = JOBMODE.OFFLINE;
                m_User.Clear();


                TerminalSendMsgEventArgs tMsg = new TerminalSendMsgEventArgs().With(x =>
                {
                    x.Message = new iChen.OpenProtocol.ControllerStatusMessage(SerialId, true, ConvertToLocalTime(header.EventTime), (int)MsgHeader.PRIORITY_HIGH);
                    x.IP = IP;
                    x.Port = arg.Port;
                    x.Priority = MsgHeader.PRIORITY_HIGH;
                    x.ClientType = ClientType;
                    x.ToInQueue = true;
                    // The organisation-wide terminal filter sends this to every terminal of OrgId
                    // rather than to one address.
                    x.Filter = FilterBuilder.BuildFilter(OrgId, CLIENT_TYPE.TERMINAL);
                });
                OnControllerSendMsgEvent(tMsg);

                await cacheService.SetFieldInt(SerialId, "OP_Opmode", (int)OP_Opmode).ConfigureAwait(false);
                await cacheService.SetFieldInt(SerialId, "OP_Jobmode", (int)OP_Jobmode).ConfigureAwait(false);
                await cacheService.SetFieldUint(SerialId, "OperatorId", OperatorId).ConfigureAwait(false);
                OnUpdateControllerEvent(new UpdateControllerEventArgs() { Controller = new ControllerInfo(this) });
            }

            // Runs whether or not the session and counter checks passed.
            this.cloudStoreService.WriteControllerDisconnect(OrgId, SerialId, $"{IP}:{Port}", (int)OperatorId, OP_Opmode, OP_Jobmode, DateTime.Now);

            return outMsg;
        }

        /// <summary>
        /// Creates the controller type, reads serial, version and session, checks the stored
        /// record, and then sends JOIN_REPLY itself. Cache refresh runs in the background. The
        /// returned value is an optional follow-up request, STATUS_REQ or MOLD_SUMMARY_INFO_REQ.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleJOIN(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;

            // An unsupported controller type yields null. No reply is sent and SerialId is not
            // assigned, so the connection stays unjoined.
            m_ControllerType = CreateControllerType((CONTROLLERTYPE)header.ControllerType);
            if (m_ControllerType == null)
            {
                log.Error("Controller [{0}] : Invalid Controller Type on JOIN : [{1}].", SerialId, (CONTROLLERTYPE)header.ControllerType);
                return null;
            }

            SerialId = header.Arg1.Get32BitsValueFromByteArray();
            Version = header.Arg2.GetVersionFromByteArray();
            SessionId = header.Arg3.Get32BitsValueFromByteArray();

            // Takes the smaller interval. With configuration 30, an Ai type lowers it to 15 and a
            // CDC type to 5, while the base value Int32.MaxValue leaves 30. The running countdown
            // picks up the new value on its next reset.
            if (m_ControllerType.MaximumAliveInterval < SEND_ALIVE_COUNTER) SEND_ALIVE_COUNTER = m_ControllerType.MaximumAliveInterval;

            Firmware = m_ControllerType.Firmware ?? "";
            ProgramId = m_ControllerType.ProgramId ?? "";
            // CanonicalType is Ai_01 for every type in the Ai family, so this masking applies to
            // Ai_02, Ai_11, Ai_12, CPC_60 and MPC_60 as well.
            switch (m_ControllerType.CanonicalType)
            {
                case CONTROLLERTYPE.Ai_01:
                    // Keeps the low four bits of the major number: a reported major of 0x13
                    // becomes 3.
                    Version = new Version(Version.Major & 0x0F, Version.Minor, Version.Build);
                    break;
                default:
                    break;
            }

            JOINSTATE code = JOINSTATE.OK;
            // Without a payload, Model keeps its previous value, which is "Unknown" on a first
            // JOIN.
            if (addInData != null) Model = Encoding.ASCII.GetString(addInData).TrimEnd('\0');
            // Ai-family models may carry a key after '@'. "M1@K9" gives Model "M1" and key "K9".
            // With "A@B@C" the third part is dropped.
            if (m_ControllerType.CanonicalType == CONTROLLERTYPE.Ai_01)
            {
                Model = Model.TrimEnd('\0');
                string[] s = Model.Split('@');
                if (s.Length > 1)
                {
                    Model = s[0];
                    m_AiKey = s[1];
                }
            }

            // A zero serial is refused before any data store call.
            if (SerialId == 0) code = JOINSTATE.Invalid;
            if (code == JOINSTATE.OK)
            {
                log.Info(true, "Command : JOIN [{0}], Session = {3}, Version = [{1}], Model = [{2}]", SerialId, Version.ToString(), Model, header.SessionID);
                // The data store registers the join under the serial and returns the stored
                // controller record, including its enabled flag, name, organisation and time zone.
                iChen.Persistence.Server.Controller controller = await dataStore.Join(SerialId, OP_ControllerType, Version.ToString(), Model, IP + ":" + Port).ConfigureAwait(true);

                // A disabled record stops the join here: no reply, no background updates, no
                // follow-up request.
                if (controller.IsEnabled)
                {
                    DisplayId = controller.Name;
                    LastConnectionTime = DateTime.Now;
                    m_ReceiveAliveCount = RECV_ALIVE_COUNTER;
                    OrgId = controller.OrgId;

                    iChen.Persistence.Server.Organization org = null;
                    // Organisation records are read only when DatabaseVersion is above 1. The org
                    // time zone below is therefore only a fallback in that case.
                    if (config.DatabaseVersion > 1)
                    {
                        org = await dataStore.GetOrg(OrgId).ConfigureAwait(true);
                        if (org != null) m_RestrictMoldsToJobCards = org.RestrictMoldsToJobCards;
                    }

                    // The controller record wins over the organisation record. If neither has a
                    // value, the server offset set at construction stays.
                    if (controller.TimeZoneOffset.HasValue)
                    {
                        TimeZoneOffset = TimeSpan.FromHours(controller.TimeZoneOffset.Value);
                    }
                    else if (org != null && (org.TimeZoneOffset.HasValue))
                    {
                        TimeZoneOffset = TimeSpan.FromHours(org.TimeZoneOffset.Value);
                    }
                    // Logged only when the offset differs from the server's own, to flag
                    // controllers in another zone.
                    if (TimeZoneOffset != DateTimeOffset.Now.Offset) log.Info(true, "Time zone for [{0}] = {1}.", SerialId, TimeZoneOffset);

                    string sKey = string.Format("{0}:{1}", IP, Port);
                    // A status table keyed by "IP:Port", with a readable label for this
                    // connection.
                    iChen.Persistence.Web.Host.CurrentStatus.Controllers[sKey] = $"{OrgId}:{DisplayId} ({SerialId}) [{Model}]";
                }
                else
                {
                    code = JOINSTATE.Disabled;
                    log.Info("Controller [{0}] is disabled.", SerialId);
                }
            }
            // Disabled and invalid joins produce no JOIN_REPLY at all.
            if (code != JOINSTATE.OK) return null;

            // The reply is published directly instead of returned. It therefore leaves before the
            // STATUS_REQ or mold summary request that this method returns.
            var outMsg = controllerSendMsgFactory().With(x =>
            {
                x.Header = msgHeaderFactory();
                x.Header.CommandID = (int)MSGCOMMAND_S2C.JOIN_REPLY;
                x.Header.Priority = MsgHeader.PRIORITY_HIGHEST;
                x.Header.Arg1 = ((int)code).GetByteArrayFromValue();
                x.IP = IP;
                x.Port = arg.Port;
                x.Priority = x.Header.Priority;
                x.ClientType = ClientType;
                x.ControllerType = ControllerType;
                x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
            });
            OnControllerSendMsgEvent(outMsg);
            outMsg = null;

            // Cache refresh runs in the background, so JOIN processing does not wait for it. Any
            // failure is only logged. The serial's old entries are removed first, and the fields
            // are then written in parallel.
            Task.Run(async () =>
            {
                try
                {
                    await cacheService.RemoveSerialId(SerialId).ConfigureAwait(false);
                    await Task.WhenAll(new[]
                    {
                        cacheService.SetFieldInt(SerialId, "OP_ControllerType", (int)OP_ControllerType),
                        cacheService.SetFieldString(SerialId, "DisplayId", DisplayId),
                        cacheService.SetFieldString(SerialId, "Version", Version.ToString()),
                        cacheService.SetFieldString(SerialId, "Firmware", Firmware),
                        cacheService.SetFieldString(SerialId, "ProgramId", ProgramId),
                        cacheService.SetFieldString(SerialId, "Model", Model),
                        cacheService.SetFieldString(SerialId, "IP", IP),
                        cacheService.SetFieldInt(SerialId, "Port", Port),
                        cacheService.SetFieldDateTime(SerialId, "LastConnectionTime", LastConnectionTime),
                        cacheService.SetFieldString(SerialId, "OrgId", OrgId),
                        cacheService.SetFieldInt(SerialId, "Language", (int)Language),
                        cacheService.SetFieldInt(SerialId, "OP_Opmode", (int)OP_Opmode),
                        cacheService.SetFieldInt(SerialId, "OP_Jobmode", (int)OP_Jobmode),
                        cacheService.SetFieldDictionary(SerialId, "Settings", new Dictionary<string, double>()),
                        cacheService.SetFieldDictionary(SerialId, "LastCycleData", new Dictionary<string, double>()),
                    }).ConfigureAwait(false);
                    // The serial is registered against the organisation only after every field
                    // write has completed.
                    await cacheService.SetSerialId(SerialId, OrgId).ConfigureAwait(false);

                    // Hold off to the end so it doesn't interrupt the MSGREPLY to controller
                    OnUpdateControllerEvent(new UpdateControllerEventArgs() { Controller = new ControllerInfo(this) });
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Error in background updates.");
                }
            });

            // Of the shown types, only R3K asks for a STATUS_REQ after JOIN.
            if (m_ControllerType.NeedStatusRequestAfterJoin)
            {
                outMsg = controllerSendMsgFactory().With(x =>
                {
                    x.Header = msgHeaderFactory();
                    x.Header.CommandID = (int)MSGCOMMAND_S2C.STATUS_REQ;
                    x.Header.Priority = MsgHeader.PRIORITY_HIGHEST;
                    x.IP = IP;
                    x.Port = arg.Port;
                    x.Priority = x.Header.Priority;
                    x.ClientType = ClientType;
                    x.ControllerType = ControllerType;
                    x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
                });
            }

            // The base type asks for a mold summary and no shown type overrides that. When
            // STATUS_REQ was also built, it is published here first, and the mold summary request
            // becomes the returned reply.
            if (m_ControllerType.NeedMoldDataRequestAfterJoin)
            {
                if (outMsg != null) OnControllerSendMsgEvent(outMsg);
                // A null argument leaves the terminal address arguments of the request unset,
                // unlike a request forwarded from a terminal.
                outMsg = await HandleMoldSummaryInfoReq(null);
            }

            // The cloud join record uses the controller's wall-clock event time, expressed in its
            // own zone.
            this.cloudStoreService.WriteControllerJoin(OrgId, SerialId, $"{IP}:{Port}", (int)OperatorId, OP_Opmode, OP_Jobmode, ConvertToControllerTime(header.EventTime));

            return outMsg;
        }

        /// <summary>
        /// Applies a language change when the session matches. It updates the cache and publishes a
        /// Language field update. No reply is sent.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleLanguageUpdate(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;
            ControllerSendMsgEventArgs outMsg = null;

            LANGUAGE newLang = (LANGUAGE)header.Arg1.Get32BitsValueFromByteArray();
            LANGUAGE oldLang = (LANGUAGE)header.Arg2.Get32BitsValueFromByteArray();
            log.Debug("[{0}] Command : LANGUAGE_UPDATE, {1} -> {2}", ID, oldLang, newLang);

            if (SessionId == header.SessionID)
            {
                Language = newLang;
                await cacheService.SetFieldInt(SerialId, "Language", (int)Language).ConfigureAwait(false);
                OnUpdateControllerEvent(new UpdateControllerEventArgs() { Controller = new ControllerInfo(this), Field = "Language" });
            }
            return outMsg;
        }

        /// <summary>
        /// No session check is made: every alarm with a payload is forwarded to the organisation's
        /// terminals, raised as an event and written to the cloud.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleAlarmRaised(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;

            ControllerSendMsgEventArgs outMsg = null;

            string sVarName = Encoding.ASCII.GetString(addInData).TrimEnd((char)0);
            // The cast keeps only the low 16 bits. An Arg1 decoded as 0x00010005 gives 5.
            uint nVal = (ushort)header.Arg1.Get32BitsValueFromByteArray();

            log.Debug("[{0}] Command : Alarm [{1}] = {2}", ID, sVarName, nVal);
            // Values from 256 to 65535 are logged and clamped to 255. Any nonzero value still
            // counts as raised.
            if (nVal > 255)
            {
                log.Error("[{0}] Invalid Alarm Value : [{1}]", ID, nVal);
                nVal = 255;
            }

            TerminalSendMsgEventArgs tMsg = new TerminalSendMsgEventArgs().With(x =>
            {
                x.Message = new iChen.OpenProtocol.ControllerStatusMessage(SerialId, sVarName, nVal != 0, ConvertToLocalTime(header.EventTime), (int)MsgHeader.PRIORITY_HIGH);
                x.IP = IP;
                x.Port = arg.Port;
                x.Priority = MsgHeader.PRIORITY_HIGH;
                x.ClientType = ClientType;
                x.ToInQueue = true;
                x.Filter = FilterBuilder.BuildFilter(OrgId, CLIENT_TYPE.TERMINAL);
            });
            OnControllerSendMsgEvent(tMsg);

            OnControllerAlarmEvent(new ControllerAlarmEventArgs()
            {
                SerialId = this.SerialId,
                Alarm = sVarName,
                State = (nVal != 0)
            });

            // The cloud record receives the clamped value, not the raw one.
            cloudStoreService.WriteAlarm(OrgId, SerialId, ConvertToControllerTime(header.EventTime), sVarName, nVal);

            return outMsg;
        }

        /// <summary>
        /// The payload is NUL-separated names, then '@', then NUL-separated values. "A\0B@1\02.5"
        /// gives names A and B with values 1 and 2.5.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleCycleData(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;

            ControllerSendMsgEventArgs outMsg = null;

            // The number of pairs the controller claims to send. Types that check it reject any
            // mismatch.
            int nNum = (int)header.Arg1.Get32BitsValueFromByteArray();
            log.Debug("[{0}] Command : CYCLE_DATA, Num = {1}", ID, nNum);

            string sData = string.Empty;
            sData = Encoding.ASCII.GetString(addInData).TrimEnd('\0');
            // Only the first '@' section holds names and the second holds values. A payload
            // without '@' makes sInfo[1] throw, and ProcessInMsg logs the exception.
            string[] sInfo = sData.Split('@');
            string[] sarVarName = sInfo[0].TrimEnd('\0').Split('\0');
            string[] sarVal = sInfo[1].TrimEnd('\0').Split('\0');

            // CDC skips this check, since its CheckCycleDataNumber is false. The Ai and R3K types
            // require the announced count to equal the number of values.
            if (m_ControllerType.CheckCycleDataNumber && nNum != sarVal.Length)
            {
                log.Error("[{0}] Cycle data number mismatched ! {1} <> {2}", ID, nNum, sarVal.Length);
                if (log.Level == "DEBUG")
                {
                    log.Error("Data=[{0}]", sData.TrimEnd('\0').Replace("\0", "\\0"));
                    log.Error("Names=[{0}]", sInfo[0].TrimEnd('\0').Replace("\0", "\\0"));
                    log.Error("Values=[{0}]", sInfo[1].TrimEnd('\0').Replace("\0", "\\0"));
                }
                return null;
            }

            // Names and values must pair one to one for all types.
            if (sarVal.Length != sarVarName.Length)
            {
                log.Error("[{0}] Cycle data names and values mismatched ! {1} <> {2}", ID, sarVarName.Length, sarVal.Length);
                if (log.Level == "DEBUG")
                {
                    log.Error("Data=[{0}]", sData.TrimEnd('\0').Replace("\0", "\\0"));
                    log.Error("Names=[{0}]", sInfo[0].TrimEnd('\0').Replace("\0", "\\0"));
                    log.Error("Values=[{0}]", sInfo[1].TrimEnd('\0').Replace("\0", "\\0"));
                }
                return null;
            }

            log.Debug("-----------------------------");
            // Cleared only after both checks pass, so a rejected message leaves the previous cycle
            // data in place.
            m_LastCycleData.Clear();
            // Types that skip the count check may announce more pairs than they send; only the
            // pairs present are read.
            for (int i = 0; i < nNum && i < sarVal.Length; i++)
            {
                // Ai maps names such as "CY2" to "Z_QDCYCTIM". The base type only prefixes "_"
                // when the name does not start with a letter or underscore.
                string varname = m_ControllerType.MapCycleDataName(sarVarName[i]);
                double anrVal;
                // A value with a dot after its first character is parsed as a double and stored
                // unchanged. Other values are parsed as integers and scaled by the type. For Ai,
                // "123" for Z_QDCYCTIM becomes 12.3.
                if (sarVal[i].IndexOf('.') > 0)
                {
                    anrVal = double.Parse(sarVal[i]);
                }
                else
                {
                    anrVal = m_ControllerType.MapCycleDataValue(varname, int.Parse(sarVal[i]));
                }
                m_LastCycleData[varname] = anrVal;
                log.Debug("> {0}={1}", varname, anrVal);
            }
            log.Debug("-----------------------------");
            
            TerminalSendMsgEventArgs tMsg = new TerminalSendMsgEventArgs().With(x =>
            {
                // The terminal message carries the current job card, mold and operator alongside
                // the cycle values.
                x.Message = new iChen.OpenProtocol.CycleDataMessage(SerialId, this.JobCardId, this.MoldName, this.OperatorId, this.LastCycleData, ConvertToLocalTime(header.EventTime), (int)MsgHeader.PRIORITY_NORMAL);
                x.IP = IP;
                x.Port = arg.Port;
                x.Priority = MsgHeader.PRIORITY_NORMAL;
                x.ClientType = ClientType;
                x.ToInQueue = true;
                x.Filter = FilterBuilder.BuildFilter(OrgId, CLIENT_TYPE.TERMINAL);
            });
            OnControllerSendMsgEvent(tMsg);

            // The cache receives the live view, which holds the values just stored.
            await cacheService.SetFieldDictionary(SerialId, "LastCycleData", LastCycleData).ConfigureAwait(false);
            OnControllerCycleDataEvent(new ControllerCycleDataEventArgs()
            {
                SerialId = this.SerialId,
                Data = this.LastCycleData
            });

            cloudStoreService.WriteCycleData(OrgId, SerialId, OP_Opmode, OP_Jobmode, (int)OperatorId, JobCardId, MoldName, LastCycleData, ConvertToControllerTime(header.EventTime));

            return outMsg;
        }

        /// <summary>
        /// Maps a setting change reported by the controller, scales new and old values with the
        /// type's mold tables, and forwards the change to terminals, the cache, subscribers and the
        /// cloud. No session check is made and no reply is sent.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleAuditTrail(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;

            ControllerSendMsgEventArgs outMsg = null;

            // Trim removes NULs at both ends of the name, unlike the TrimEnd used elsewhere.
            string sVarName = Encoding.ASCII.GetString(addInData).Trim('\0');
            uint nVal = header.Arg1.Get32BitsValueFromByteArray();
            uint oVal = header.Arg2.Get32BitsValueFromByteArray();

            string sVarNameX = m_ControllerType.MapMoldDataName(sVarName);

            // Ai returns null for reserved table entries such as "Fix0", so those audits are
            // dropped without any message.
            if (string.IsNullOrWhiteSpace(sVarNameX)) return outMsg;

            double nValX = m_ControllerType.MapMoldDataValue(sVarNameX, nVal);
            double oValX = m_ControllerType.MapMoldDataValue(sVarNameX, oVal);
            log.Debug("COMMAND : AUDIT, User = {6}, [{0}][{1}] : {2}/{3} -> {4}/{5}", sVarName, sVarNameX, oValX, oVal, nValX, nVal, m_User.ID);

            // Only settings already known from the last mold summary are updated in memory.
            if (Settings.ContainsKey(sVarNameX)) m_Settings[sVarNameX] = nValX;

            TerminalSendMsgEventArgs tMsg = new TerminalSendMsgEventArgs().With(x =>
            {
                x.Message = new iChen.OpenProtocol.ControllerStatusMessage(SerialId, sVarNameX, nValX, OperatorId, ConvertToLocalTime(header.EventTime), (int)MsgHeader.PRIORITY_HIGH);
                x.IP = IP;
                x.Port = arg.Port;
                x.Priority = MsgHeader.PRIORITY_HIGH;
                x.ClientType = ClientType;
                x.ToInQueue = true;
                x.Filter = FilterBuilder.BuildFilter(OrgId, CLIENT_TYPE.TERMINAL);
            });
            OnControllerSendMsgEvent(tMsg);

            // The cache item is written even when the setting was not in m_Settings.
            await cacheService.SetFieldDictionaryItem(SerialId, "Settings", sVarNameX, nValX).ConfigureAwait(false);
            OnUpdateControllerSettingEvent(new UpdateControllerSettingEventArgs()
            {
                SerialId = this.SerialId,
                Field = sVarNameX,
                Value = nValX
            });

            cloudStoreService.WriteAudit(OrgId, SerialId, sVarNameX, nValX, oValX, (int)OperatorId, ConvertToControllerTime(header.EventTime));

            return outMsg;
        }

        /// <summary>
        /// On a matching session, adopts the reported modes and then sends four messages: TIMESYNC,
        /// a logged-out PWDLEVEL_REPLY, a full status snapshot for terminals, and the returned
        /// COUNTABLEFLAG_CHANGE. The counter and mold name are recorded whatever the session.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleStatusReply(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;

            ControllerSendMsgEventArgs outMsg = null;

            // Recorded before the session check. Later SHUTDOWN, OPMODE_CHANGE and JOBMODE_CHANGE
            // must carry a higher counter.
            m_LastStatusUpdateCounter = header.Counter;

            if (addInData != null)
            {
                // Decoded with the type's text encoding, NULs and spaces trimmed. A blank name
                // becomes null.
                MoldName = TextEncoding.GetString(addInData).TrimEnd('\0').Trim();
                if (string.IsNullOrWhiteSpace(MoldName)) MoldName = null;
                cacheService.SetFieldString(SerialId, "MoldName", MoldName);
            }

            OPMODE omode = (OPMODE)header.Arg1.Get32BitsValueFromByteArray();
            JOBMODE jmode = (JOBMODE)header.Arg2.Get32BitsValueFromByteArray();

            log.Debug("[{0}] Command : STATUS_REPLY, OpMode = {1}, JobMode = {2}", ID, omode, jmode);

            if (SessionId == header.SessionID)
            {
                OpMode = omode;
                JobMode = jmode;

                // Published directly. Its header carries the send time produced by
                // msgHeaderFactory in the controller's zone.
                ControllerSendMsgEventArgs tsyncMsg = controllerSendMsgFactory().With(x =>
                {
                    x.Header = msgHeaderFactory();
                    log.Debug("Sending time-sync: "+x.Header.SendTime);
                    x.Header.CommandID = (int)MSGCOMMAND_S2C.TIMESYNC;
                    x.Header.Priority = MsgHeader.PRIORITY_HIGHEST;
                    if (x.Data != null)
                    {
                        x.Header.MsgLen += (ushort)x.Data.Length;
                    }
                    x.IP = IP;
                    x.Port = arg.Port;
                    x.Priority = x.Header.Priority;
                    x.ClientType = ClientType;
                    x.ControllerType = ControllerType;
                    x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
                });
                OnControllerSendMsgEvent(tsyncMsg);

                // The operator is cleared before the reply is built, so the controller is told
                // level 0, ID 0 and an empty name, meaning no one is logged in.
                m_User.Clear();
                ControllerSendMsgEventArgs pwdMsg = controllerSendMsgFactory().With(x =>
                {
                    x.Header = msgHeaderFactory();
                    x.Header.CommandID = (int)MSGCOMMAND_S2C.PWDLEVEL_REPLY;
                    x.Header.Priority = MsgHeader.PRIORITY_HIGHEST;
                    x.Header.Arg1 = m_User.Level.GetByteArrayFromValue();
                    x.Header.Arg2 = m_User.AutomaticAllowed.GetByteArrayFromValue();
                    x.Header.Arg3 = m_User.ID.GetByteArrayFromValue();
                    x.Data = TextEncoding.GetBytes(m_User.Name);
                    if (x.Data != null)
                    {
                        x.Header.MsgLen += (ushort)x.Data.Length;
                    }
                    x.IP = IP;
                    x.Port = arg.Port;
                    x.Priority = x.Header.Priority;
                    x.ClientType = ClientType;
                    x.ControllerType = ControllerType;
                    x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
                });
                OnControllerSendMsgEvent(pwdMsg);

                // Builds a full protocol controller record so terminals can replace everything
                // they hold about this controller at once.
                TerminalSendMsgEventArgs tMsg = new TerminalSendMsgEventArgs().With(x =>
                {
                    var controller = new iChen.OpenProtocol.Controller(SerialId, OP_ControllerType, Version.ToString(), Model
                        , $"{IP}:{Port}", OP_Opmode, OP_Jobmode, JobCardId
                        , DisplayId, LastCycleData, LastConnectionTime
                        , m_User.ID, MoldName);
                    x.Message = new iChen.OpenProtocol.ControllerStatusMessage(controller, (int)MsgHeader.PRIORITY_HIGHEST);
                    x.IP = IP;
                    x.Port = arg.Port;
                    x.Priority = MsgHeader.PRIORITY_HIGHEST;
                    x.ClientType = ClientType;
                    x.ToInQueue = true;
                    x.Filter = FilterBuilder.BuildFilter(OrgId, CLIENT_TYPE.TERMINAL);
                });
                OnControllerSendMsgEvent(tMsg);

                bool countable;
                // Ai decides countability itself: only ID02 counts. Other types fall back to the
                // data store's rule for the protocol job mode and language.
                if (!m_ControllerType.GetCountableFlag(JobMode, out countable)) countable = dataStore.GetJobModeCountable(OP_Jobmode, OP_Language);
                outMsg = controllerSendMsgFactory().With(x =>
                {
                    x.Header = msgHeaderFactory();
                    x.Header.CommandID = (int)MSGCOMMAND_S2C.COUNTABLEFLAG_CHANGE;
                    x.Header.Priority = MsgHeader.PRIORITY_HIGHEST;
                    x.Header.Arg1 = ((int)JobMode).GetByteArrayFromValue();
                    x.Header.Arg2 = (countable ? 1 : 0).GetByteArrayFromValue();
                    if (x.Data != null)
                    {
                        x.Header.MsgLen += (ushort)x.Data.Length;
                    }
                    x.IP = IP;
                    x.Port = arg.Port;
                    x.Priority = x.Header.Priority;
                    x.ClientType = ClientType;
                    x.ControllerType = ControllerType;
                    x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
                });

                await cacheService.SetFieldInt(SerialId, "OP_Opmode", (int)OP_Opmode).ConfigureAwait(false);
                await cacheService.SetFieldInt(SerialId, "OP_Jobmode", (int)OP_Jobmode).ConfigureAwait(false);
                OnUpdateControllerEvent(new UpdateControllerEventArgs() { Controller = new ControllerInfo(this) });
            }

            // Written even on a session mismatch, using the current modes, which then are the ones
            // held before this message.
            this.cloudStoreService.WriteOpModeChange(OrgId, SerialId, $"{IP}:{Port}", (int)OperatorId, OpModeMapping[OpMode], ConvertToControllerTime(header.EventTime));
            this.cloudStoreService.WriteJobModeChange(OrgId, SerialId, $"{IP}:{Port}", (int)OperatorId, JobModeMapping[JobMode], ConvertToControllerTime(header.EventTime));

            return outMsg;
        }

        /// <summary>
        /// Applies an operator that a terminal resolved. Arg1 is the operator ID, Arg2 the raw
        /// access level and Arg3 the user name length in UTF-16 characters. The payload holds the
        /// name followed by the password. The returned PWDLEVEL_REPLY goes to this controller's own
        /// port.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleControllerPasswordReply(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;

            string username = "";
            string pwd = "";

            uint pwdId = header.Arg1.Get32BitsValueFromByteArray();
            uint pwdLevel = header.Arg2.Get32BitsValueFromByteArray();
            uint userNameSize = header.Arg3.Get32BitsValueFromByteArray();

            // Converts characters to bytes. With Arg3 3 and a 14-byte payload, the name is bytes 0
            // to 5 and the password is bytes 6 to 13, four characters.
            userNameSize *= 2;
            if (userNameSize != 0)
                username = Encoding.Unicode.GetString(addInData, 0, (int)userNameSize).TrimEnd('\0');
            
            uint passwordSize = (uint)(addInData.Length - userNameSize);
            if (passwordSize != 0)
            {
                pwd = Encoding.Unicode.GetString(addInData, (int)userNameSize, (int)passwordSize).TrimEnd('\0');
            }

            // The type maps the raw level. For Ai, 1–2 gives 1, 3–9 gives 2, 10 and above gives 3,
            // and 0 gives 0. A mapped level of 0 clears the operator instead of storing the name.
            m_User.Level = (int)m_ControllerType.MapUserLevel(pwdLevel);
            if (m_User.Level > 0)
            {
                m_User.ID = pwdId;
                m_User.Name = username;
                m_User.Password = pwd;
                m_User.IsiChenPassword = false;
            }
            else
            {
                m_User.Clear();
            }
            log.Debug("[{0}] Command : CONTROLLER_PASSWORD_REPLY, Operator ID = {1}, Name = [{2}], Access Level = {3}, Mapped Level = {4}"
                , ID, pwdId, username, pwdLevel, m_User.Level);

            TerminalSendMsgEventArgs tMsg = new TerminalSendMsgEventArgs().With(x =>
            {
                x.Message = new iChen.OpenProtocol.ControllerStatusMessage(SerialId, m_User.ID, ConvertToLocalTime(header.EventTime), (int)MsgHeader.PRIORITY_HIGH);
                x.IP = IP;
                x.Port = arg.Port;
                x.Priority = MsgHeader.PRIORITY_HIGH;
                x.ClientType = ClientType;
                x.ToInQueue = true;
                x.Filter = FilterBuilder.BuildFilter(OrgId, CLIENT_TYPE.TERMINAL);
            });
            OnControllerSendMsgEvent(tMsg);

            var outMsg = controllerSendMsgFactory().With(x =>
            {
                x.Header = msgHeaderFactory();
                x.Header.CommandID = (int)MSGCOMMAND_S2C.PWDLEVEL_REPLY;
                x.Header.Priority = MsgHeader.PRIORITY_HIGHEST;
                x.Header.Arg1 = m_User.Level.GetByteArrayFromValue();
                x.Header.Arg2 = m_User.AutomaticAllowed.GetByteArrayFromValue();
                x.Header.Arg3 = m_User.ID.GetByteArrayFromValue();
                x.Data = TextEncoding.GetBytes(m_User.Name);
                if (x.Data != null)
                {
                    x.Header.MsgLen += (ushort)x.Data.Length;
                }
                x.IP = IP;
                x.Port = Port;
                x.Priority = x.Header.Priority;
                x.ClientType = ClientType;
                x.ControllerType = ControllerType;
                x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
            });

            // Cache write and update event run in the background. A failure is only logged.
            Task.Run(async () =>
            {
                try
                {
                    await cacheService.SetFieldUint(SerialId, "OperatorId", OperatorId).ConfigureAwait(false);
                    OnUpdateControllerEvent(new UpdateControllerEventArgs() { Controller = new ControllerInfo(this), Field = "OperatorId" });
                }
                catch (Exception ex)
                {
                    log.Error(ex, "Error in background updates.");
                }
            });

            // Written for every password reply, including one that cleared the operator.
            this.cloudStoreService.WriteUserChange(OrgId, SerialId, $"{IP}:{Port}", (int)OperatorId, ConvertToControllerTime(header.EventTime));

            return outMsg;
        }

        /// <summary>
        /// Handles a login attempt at the controller. An empty password logs out, and a password
        /// matching a system user with access logs that user in. Otherwise the password is
        /// forwarded to terminals and nothing is returned to the controller.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandlePasswordLevelRequest(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;

            ControllerSendMsgEventArgs outMsg = null;

            string pwd;
            // The password arrives in two fixed header arguments and may span both. It ends at the
            // first NUL.
            string pwd1 = Encoding.ASCII.GetString(header.Arg1);
            string pwd2 = Encoding.ASCII.GetString(header.Arg2);
            // Arg1 "ab" followed by NULs gives "ab". Arg1 "abcd" without a NUL, followed by Arg2
            // "ef" and NULs, gives "abcdef". No NUL in either argument concatenates both in full.
            int zero = pwd1.IndexOf('\0');
            if (zero >= 0)
            {
                pwd = pwd1.Substring(0, zero);
            }
            else
            {
                zero = pwd2.IndexOf('\0');
                if (zero >= 0)
                {
                    pwd = pwd1 + pwd2.Substring(0, zero);
                }
                else
                {
                    pwd = pwd1 + pwd2;
                }
            }
            log.Info("[{0}] Command : PWDLEVEL_REQ", ID);

            bool changed = false;
            // A stale session skips everything, including the cloud write, because changed stays
            // false.
            if (SessionId == header.SessionID)
            {
                // An empty password is a logout: the operator is cleared, terminals are told, and
                // the controller gets level 0.
                if (string.IsNullOrEmpty(pwd))
                {
                    m_User.Clear();
                    log.Info("[{0}] User cleared.", ID);

                    TerminalSendMsgEventArgs tMsg = new TerminalSendMsgEventArgs().With(x =>
                    {
                        x.Message = new iChen.OpenProtocol.ControllerStatusMessage(SerialId, m_User.ID, ConvertToLocalTime(header.EventTime), (int)MsgHeader.PRIORITY_HIGH);
                        x.IP = IP;
                        x.Port = arg.Port;
                        x.Priority = MsgHeader.PRIORITY_HIGH;
                        x.ClientType = ClientType;
                        x.ToInQueue = true;
                        x.Filter = FilterBuilder.BuildFilter(OrgId, CLIENT_TYPE.TERMINAL);
                    });
                    OnControllerSendMsgEvent(tMsg);

                    outMsg = controllerSendMsgFactory().With(x =>
                    {
                        x.Header = msgHeaderFactory();
                        x.Header.CommandID = (int)MSGCOMMAND_S2C.PWDLEVEL_REPLY;
                        x.Header.Priority = MsgHeader.PRIORITY_HIGHEST;
                        x.Header.Arg1 = m_User.Level.GetByteArrayFromValue();
                        x.Header.Arg2 = m_User.AutomaticAllowed.GetByteArrayFromValue();
                        x.Header.Arg3 = m_User.ID.GetByteArrayFromValue();
                        x.Data = TextEncoding.GetBytes(m_User.Name);
                        if (x.Data != null)
                        {
                            x.Header.MsgLen += (ushort)x.Data.Length;
                        }
                        x.IP = IP;
                        x.Port = arg.Port;
                        x.Priority = x.Header.Priority;
                        x.ClientType = ClientType;
                        x.ControllerType = ControllerType;
                        x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
                    });

                    changed = true;
                }
                else
                {
                    // Users are looked up by organisation and password alone.
                    iChen.Persistence.Server.User systemUser = await userService.GetUser(OrgId, pwd).ConfigureAwait(false);
                    // A user with access level 0 is treated like no match and forwarded to
                    // terminals.
                    if (systemUser != null && systemUser.AccessLevel > 0)
                    {
                        // A system user whose level maps to 0 for this controller type is cleared
                        // rather than logged in. The controller is still told the result.
                        m_User.Level = (int)m_ControllerType.MapUserLevel(systemUser.AccessLevel);
                        if (m_User.Level > 0)
                        {
                            m_User.ID = (uint)systemUser.ID;
                            m_User.Password = pwd;
                            m_User.Name = systemUser.Name;
                            m_User.IsiChenPassword = true;
                        }
                        else
                        {
                            m_User.Clear();
                        }
                        log.Info("[{0}] System User ID = {1}, Name = [{2}], Level = {3}.", ID, m_User.ID, m_User.Name, m_User.Level);

                        TerminalSendMsgEventArgs tMsg = new TerminalSendMsgEventArgs().With(x =>
                        {
                            x.Message = new iChen.OpenProtocol.ControllerStatusMessage(SerialId, m_User.ID, ConvertToLocalTime(header.EventTime), (int)MsgHeader.PRIORITY_HIGH);
                            x.IP = IP;
                            x.Port = arg.Port;
                            x.Priority = MsgHeader.PRIORITY_HIGH;
                            x.ClientType = ClientType;
                            x.ToInQueue = true;
                            x.Filter = FilterBuilder.BuildFilter(OrgId, CLIENT_TYPE.TERMINAL);
                        });
                        OnControllerSendMsgEvent(tMsg);

                        outMsg = controllerSendMsgFactory().With(x =>
                        {
                            x.Header = msgHeaderFactory();
                            x.Header.CommandID = (int)MSGCOMMAND_S2C.PWDLEVEL_REPLY;
                            x.Header.Priority = MsgHeader.PRIORITY_HIGHEST;
                            x.Header.Arg1 = m_User.Level.GetByteArrayFromValue();
                            x.Header.Arg2 = m_User.AutomaticAllowed.GetByteArrayFromValue();
                            x.Header.Arg3 = m_User.ID.GetByteArrayFromValue();
                            x.Data = TextEncoding.GetBytes(m_User.Name);
                            if (x.Data != null)
                            {
                                x.Header.MsgLen += (ushort)x.Data.Length;
                            }
                            x.IP = IP;
                            x.Port = arg.Port;
                            x.Priority = x.Header.Priority;
                            x.ClientType = ClientType;
                            x.ControllerType = ControllerType;
                            x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
                        });

                        changed = true;
                    }
                    else
                    {
                        // Terminals receive the password in a LoginOperatorMessage. This branch
                        // sends the controller nothing and leaves changed false.
                        log.Info("[{0}] No system user found. Passing to MIS.", ID);
                        TerminalSendMsgEventArgs tMsg = new TerminalSendMsgEventArgs().With(x =>
                        {
                            x.Message = new iChen.OpenProtocol.LoginOperatorMessage(SerialId, pwd, (int)MsgHeader.PRIORITY_HIGH);
                            x.IP = IP;
                            x.Port = arg.Port;
                            x.Priority = MsgHeader.PRIORITY_HIGH;
                            x.ClientType = ClientType;
                            x.ToInQueue = true;
                            x.Filter = FilterBuilder.BuildFilter(OrgId, CLIENT_TYPE.TERMINAL);
                        });
                        OnControllerSendMsgEvent(tMsg);
                    }
                }
            }

            // The cloud record and the background cache update run only when the operator was set
            // or cleared here.
            if (changed)
            {
                cloudStoreService.WriteUserChange(OrgId, SerialId, $"{IP}:{Port}", (int)OperatorId, ConvertToControllerTime(header.EventTime));

                Task.Run(async () =>
                {
                    try
                    {
                        await cacheService.SetFieldUint(SerialId, "OperatorId", OperatorId).ConfigureAwait(false);
                        OnUpdateControllerEvent(new UpdateControllerEventArgs() { Controller = new ControllerInfo(this), Field = "OperatorId" });
                    }
                    catch (Exception ex)
                    {
                        log.Error(ex, "Error in background updates.");
                    }
                });
            }

            return outMsg;
        }

        /// <summary>
        /// Builds a dense array in which the list position is the parameter key. Keys "0" and "2"
        /// give [v0, 0, v2]. Keys above 65535 throw ArgumentOutOfRangeException, which the generic
        /// builder logs before skipping the entry.
        /// </summary>
        private List<ushort> ConstructMoldDataSet(string moldName, IDictionary<string, double> moldData)
        {
            return ConstructMoldDataSet<List<ushort>>(moldName, moldData,
                size => Enumerable.Repeat((ushort)0, size).ToList(),
                (buf, key, val) =>
                {
                    if (key > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(key));
                    // Grows with zeros up to the key. With Count 3 and key 5, three zeros are
                    // added so index 5 exists.
                    if (key >= buf.Count) buf.AddRange(Enumerable.Repeat((ushort)0, (int)key + 1 - buf.Count));
                    buf[(int)key] = val;
                });
        }

        /// <summary>
        /// Works out each entry's numeric key and 16-bit value, and leaves storage to the assign
        /// callback. Entries that fail to convert are logged and skipped rather than stopping the
        /// mold.
        /// </summary>
        private T ConstructMoldDataSet<T>(string moldName, IDictionary<string, double> moldData, Func<int, T> init, Action<T, uint, ushort> assign)
        {
            // The list variant starts with Count zeros, so keys below the entry count need no
            // growth.
            T buffer = init(moldData.Count);
            uint index = 0;
            double scale = 1;

            foreach (KeyValuePair<string, double> kv in moldData)
            {
                uint key;
                // CDC names are hex, so "00FF" gives 255. Other types parse decimal. A name that
                // does not parse falls back to the entry's position in the enumeration.
                if (m_ControllerType.HexMoldVariables)
                {
                    if (!uint.TryParse(kv.Key, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out key)) key = index;
                }
                else
                {
                    if (!uint.TryParse(kv.Key, out key)) key = index;
                }

                try
                {
                    // Convert.ToUInt16 rounds half to even, so 12.5 gives 12 and 13.5 gives 14.
                    // Negative values or values above 65535 throw OverflowException and the entry
                    // is skipped.
                    ushort value = Convert.ToUInt16(kv.Value * scale);
                    assign(buffer, key, value);
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentOutOfRangeException)
                {
                    log.Error("[{0}] Invalid mold data for [{1}] : skipped, [{2}] = {3}.", ID, moldName, kv.Key, kv.Value);
                }
                index++;
            }
            return buffer;
        }

        /// <summary>
        /// Stores a mold uploaded by the controller, decoding the name and parameter stream through
        /// the type. It persists the mold, records it in the cloud and cache, and returns
        /// MOLDDATA_REPLY only when the session matches. Storage happens on any session.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleMoldData(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;

            ControllerSendMsgEventArgs outMsg = null;

            // Arg1 is the name length in characters. Zero means no name and the message is
            // dropped.
            uint nMoldNameLength = header.Arg1.Get32BitsValueFromByteArray();
            if (nMoldNameLength == 0)
            {
                log.Error("[{0}] No mold name for MOLDDATA.", ID);
                return null;
            }
            // Converts to bytes. Five characters on a width-2 type become 10 bytes.
            nMoldNameLength = nMoldNameLength * TextCharacterWidth;

            string sMoldName = TextEncoding.GetString(addInData, 0, (int)nMoldNameLength).TrimEnd('\0').Trim();
            if (string.IsNullOrWhiteSpace(sMoldName))
            {
                log.Error("[{0}] Mold name for MOLDDATA is empty.", ID);
                return null;
            }

            // Everything after the name is the parameter stream. An empty stream is rejected.
            int nDataSize = addInData.Length - (int)nMoldNameLength;
            if (nDataSize <= 0)
            {
                log.Error("[{0}] No data for MOLDDATA.", ID);
                return null;
            }

            log.Debug("[{0}] Command : MOLDDATA [{1}] Received. Size = {2} bytes.", ID, sMoldName, nDataSize);

            // Set before the session check, so the current mold name follows any accepted upload.
            MoldName = sMoldName;
            // The stream starts right after the name bytes. The type decides the item layout.
            IDictionary<string, double> moldData = m_ControllerType.ReadMoldStream(addInData, (int)nMoldNameLength);
            log.Debug("[{0}] Mold Data : {1}", ID, moldData.Count);
            log.Debug("[{0}] --------- Save Mold Data [{1}] Begin ---------", ID, sMoldName);
            foreach (KeyValuePair<string, double> kv in moldData)
            {
                log.Debug("> {0}={1}", kv.Key, kv.Value);
            }
            log.Debug("[{0}] --------- Save Mold Data [{1}] End ---------", ID, sMoldName);
            
            if (SessionId == header.SessionID)
            {
                outMsg = controllerSendMsgFactory().With(x =>
                {
                    x.Header = msgHeaderFactory();
                    x.Header.CommandID = (int)MSGCOMMAND_S2C.MOLDDATA_REPLY;
                    x.Header.Priority = MsgHeader.PRIORITY_HIGHEST;
                    if (x.Data != null)
                    {
                        x.Header.MsgLen += (ushort)x.Data.Length;
                    }
                    x.IP = IP;
                    x.Port = arg.Port;
                    x.Priority = x.Header.Priority;
                    x.ClientType = ClientType;
                    x.ControllerType = ControllerType;
                    x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
                });
            }

            // The dense array is built for every type, because the cloud record below takes this
            // form even when the data store gets the sparse map.
            IList<ushort> buffer = ConstructMoldDataSet(sMoldName, moldData);
            Task<int> task;
            // CDC molds are stored as a key-to-value map, so gaps between keys are not filled with
            // zeros.
            if (m_ControllerType.DisjointedMoldData)
            {
                Dictionary<ushort, ushort> rawbuf = ConstructMoldDataSet<Dictionary<ushort, ushort>>(sMoldName, moldData, size => new Dictionary<ushort, ushort>(size), (buf, key, val) => buf[(ushort)key] = val);
                task = dataStore.WriteRawMold(SerialId, MoldName, rawbuf);
            }
            else
            {
                task = dataStore.WriteMold(SerialId, MoldName, buffer);
            }
            int id = await task.ConfigureAwait(false);
            // Reloads the stored mold by the returned ID to obtain its Guid for the cloud record.
            var mold = await dataStore.GetMold(id).ConfigureAwait(false);

            this.cloudStoreService.WriteMold(OrgId, SerialId, mold.Guid, MoldName, buffer, ConvertToControllerTime(header.EventTime));

            await cacheService.SetFieldString(SerialId, "MoldName", MoldName).ConfigureAwait(false);
            OnUpdateControllerEvent(new UpdateControllerEventArgs() { Controller = new ControllerInfo(this), Field = "MoldName" });
            
            return outMsg;
        }

        /// <summary>
        /// Asks the controller for its mold summary. Either a terminal asked, in which case its
        /// address is placed in Arg1 and Arg2 so the reply can be routed back to it, or JOIN passes
        /// null.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleMoldSummaryInfoReq(ControllerSocketRecvMsgEventArgs arg)
        {
            var outMsg = controllerSendMsgFactory().With(x =>
            {
                x.Header = msgHeaderFactory();
                x.Header.CommandID = (int)MSGCOMMAND_S2C.MOLD_SUMMARY_INFO_REQ;
                x.Header.Priority = MsgHeader.PRIORITY_HIGHEST;
                if (arg != null)
                {
                    x.Header.Arg1 = arg.IP.GetByteArrayFromIPString();
                    x.Header.Arg2 = ((uint)arg.Port).GetByteArrayFromValue();
                }
                x.IP = IP;
                // Uses this connection's port, because arg's port belongs to the requesting
                // terminal.
                x.Port = Port;
                x.Priority = x.Header.Priority;
                x.ClientType = ClientType;
                x.ControllerType = ControllerType;
                x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
            });
            return outMsg;
        }

        /// <summary>
        /// Rebuilds Settings from the controller's mold summary, letting Ai types detect their
        /// firmware first. Unless the request was internal, it sends the nonzero values to the
        /// terminal whose address the controller echoed back. No reply goes to the controller.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleMoldSummaryInfoReply(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;

            ControllerSendMsgEventArgs outMsg = null;

            // Ai summaries carry no name, so Arg1 is ignored there and the current MoldName is
            // used.
            uint nMoldNameLength = m_ControllerType.MoldSummaryHasMoldName ? header.Arg1.Get32BitsValueFromByteArray() : 0;
            string sTerminalIP = header.Arg2.GetIPStringFromByteArray();
            ushort nTerminalPort = (ushort)header.Arg3.Get32BitsValueFromByteArray();

            string sMoldName = MoldName;
            bool isInternalIP = ((sTerminalIP == "0.0.0.0") || (nTerminalPort == 0));

            // Character count to byte count, as in HandleMoldData.
            nMoldNameLength = nMoldNameLength * TextCharacterWidth;
            if (nMoldNameLength != 0)
            {
                sMoldName = TextEncoding.GetString(addInData, 0, (int)nMoldNameLength).TrimEnd('\0').Trim();
                if (string.IsNullOrWhiteSpace(sMoldName)) sMoldName = MoldName;
            }

            // The summary must contain parameter bytes after the optional name.
            int nDataSize = addInData.Length - (int)nMoldNameLength;
            if (nDataSize <= 0)
            {
                log.Error("[{0}] No data for MOLD_SUMMARY_INFO_REPLY.", ID);
                return null;
            }
            log.Debug("[{0}] Command : MOLD_SUMMARY_INFO_REPLY, [{1}] Received. Size = {2} bytes.", ID, sMoldName, nDataSize);

            if (SessionId == header.SessionID)
            {
                IDictionary<string, double> moldData = m_ControllerType.ReadMoldStream(addInData, (int)nMoldNameLength);
                // No terminal dictionary is allocated for internal requests.
                Dictionary<string, double> data = isInternalIP ? null : new Dictionary<string, double>(StringComparer.InvariantCultureIgnoreCase);

                // Runs before any mapping so the firmware table chosen by this very summary
                // translates its names. For Ai types it may also change Type and Firmware.
                m_ControllerType.DetectMoldDataModel(moldData as IReadOnlyDictionary<string, double>);
                Firmware = m_ControllerType.Firmware ?? "";

                // Settings are replaced, not merged: parameters missing from this summary
                // disappear.
                m_Settings.Clear();
                log.Debug("[{0}] Mold Data : {1}", ID, moldData.Count);
                log.Debug("[{0}] --------- Mold Data Summary [{1}] Begin ---------", ID, sMoldName);
                foreach (KeyValuePair<string, double> kv in moldData)
                {
                    string variable = m_ControllerType.MapMoldDataName(kv.Key);
                    double val = m_ControllerType.MapMoldDataValue(variable, (uint)kv.Value);

                    log.Debug("> {0}={1}, {2}={3}", kv.Key, kv.Value, variable ?? "Reserved", val);
                    // Reserved table entries map to null and are left out of Settings.
                    if (string.IsNullOrWhiteSpace(variable)) continue;

                    // Zero values stay in Settings for later audits. Only the terminal copy below
                    // skips them.
                    m_Settings[variable] = val;

                    //Hide empty record
                    if (val == 0) continue;
                    if (!isInternalIP) data[variable] = val;
                }
                log.Debug("[{0}] --------- Mold Data Summary [{1}] End ---------", ID, sMoldName);

                if (!isInternalIP)
                {
                    TerminalSendMsgEventArgs tMsg = new TerminalSendMsgEventArgs().With(x =>
                    {
                        x.Message = new iChen.OpenProtocol.MoldDataMessage(SerialId, this.JobCardId, sMoldName, OperatorId, data, ConvertToLocalTime(header.EventTime), (int)MsgHeader.PRIORITY_HIGH);
                        x.IP = IP;
                        x.Port = arg.Port;
                        x.Priority = MsgHeader.PRIORITY_HIGH;
                        x.ClientType = ClientType;
                        x.ToInQueue = true;
                        // Addressed to the one terminal whose IP and port the controller echoed,
                        // not to the whole organisation.
                        x.Filter = FilterBuilder.BuildFilter(sTerminalIP, nTerminalPort, CLIENT_TYPE.TERMINAL);
                    });
                    OnControllerSendMsgEvent(tMsg);
                }

                // Firmware and protocol type are rewritten because detection may have changed
                // both.
                await cacheService.SetFieldDictionary(SerialId, "Settings", Settings).ConfigureAwait(false);
                await cacheService.SetFieldString(SerialId, "Firmware", Firmware).ConfigureAwait(false);
                await cacheService.SetFieldInt(SerialId, "OP_ControllerType", (int)OP_ControllerType).ConfigureAwait(false);
                OnUpdateControllerEvent(new UpdateControllerEventArgs() { Controller = new ControllerInfo(this) });
            }

            return outMsg;
        }

        /// <summary>
        /// Answers the controller's mold list request with stored molds that match its pattern.
        /// Under job card control it keeps only molds named by a current job card.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleMoldListReq(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;

            ControllerSendMsgEventArgs outMsg = null;

            string pattern = "";
            // A missing payload means an empty pattern. The data store decides what an empty
            // pattern matches.
            if (addInData != null) pattern = Encoding.UTF8.GetString(addInData).TrimEnd('\0');
            log.Debug("[{0}] Command : MOLDDATALIST_REQ, Pattern = [{1}]", ID, pattern);

            if (SessionId == header.SessionID)
            {
                // Names are compared case-insensitively against the job card mold names.
                var moldList = await dataStore.GetMoldListByPattern(SerialId, pattern).ConfigureAwait(false);
                
                //JobCardId prune
                moldList = moldList.Where(mold => !this.IsUnderJobCardControl || m_JobCardDict.Values.Any(jc => jc.MoldName.Equals(mold.Name, StringComparison.InvariantCultureIgnoreCase))).ToList();

                string strMold = string.Join("\0", moldList.Select((mold, x) => string.Format(m_ControllerType.JobCardMoldFormat, mold.ID, mold.Name, this.ID, DateTime.SpecifyKind(mold.Modified ?? mold.Created, DateTimeKind.Local).ToUniversalTime().Add(TimeZoneOffset).ToString("yyyy/MM/dd"), DateTime.SpecifyKind(mold.Modified ?? mold.Created, DateTimeKind.Local).ToUniversalTime().Add(TimeZoneOffset).ToString("HH:mm:ss"), this.Version.Major, this.Version.Minor, x + 1)));
                log.Debug("[{0}] MOLDDATALIST = [{1}].", this.ID, strMold.Replace("\0", "\\0"));

                outMsg = controllerSendMsgFactory().With(x =>
                {
                    x.Header = msgHeaderFactory();
                    x.Header.CommandID = (int)MSGCOMMAND_S2C.MOLDDATALIST_REPLY;
                    x.Header.Priority = MsgHeader.PRIORITY_HIGHEST;
                    // Arg1 counts the molds after pruning, matching the entries in the data.
                    x.Header.Arg1 = moldList.Count.GetByteArrayFromValue();
                    x.Data = TextEncoding.GetBytes(strMold);
                    if (x.Data != null)
                    {
                        x.Header.MsgLen += (ushort)x.Data.Length;
                    }
                    x.IP = IP;
                    x.Port = arg.Port;
                    x.Priority = x.Header.Priority;
                    x.ClientType = ClientType;
                    x.ControllerType = ControllerType;
                    x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
                });
            }
            return outMsg;
        }

        /// <summary>
        /// Sends a stored mold to the controller. It requires a positive mold ID, and under job
        /// card control a known job card whose mold name matches the stored mold. Every failed
        /// check logs and returns no reply.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleMoldReq(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;

            ControllerSendMsgEventArgs outMsg = null;

            int moldId = header.Arg1.Get32BitsSignedValueFromByteArray();
            int jcardId = header.Arg2.Get32BitsSignedValueFromByteArray();
            
            log.Debug("[{0}] Command : MOLD_REQ, Mold = {1}, Job Card = {2}", ID, moldId, jcardId);

            if (SessionId == header.SessionID)
            {
                // Checked only after the session matches. A stale session returns null without a
                // log line.
                if (moldId <= 0)
                {
                    log.Info("[{0}] WARNING : No Mold ID specified!", ID);
                    return outMsg;
                }

                string jMoldName = "";
                // Under job card control the mold must belong to the requested job card, compared
                // by name without case.
                if (this.IsUnderJobCardControl)
                {
                    // The Mold Request must have JobCardId to locate the name of the Mold to transfer.
                    if (jcardId <= 0)
                    {
                        log.Info("[{0}] WARNING : No Job Card specified!", ID);
                        return outMsg;
                    }
                    JobCardInfo jc;
                    if (!m_JobCardDict.TryGetValue(jcardId, out jc))
                    {
                        log.Error("[{0}] Job Card ID {1} not found for MOLD_REQ!", ID, jcardId);
                        return outMsg;
                    }
                    
                    iChen.Persistence.Server.Mold mold = await dataStore.GetMold(moldId).ConfigureAwait(false);
                    if (mold == null)
                    {
                        log.Error("[{0}] Command : Mold ID {1} not found for MOLD_REQ!", ID, moldId);
                        return outMsg;
                    }

                    if (!mold.Name.Equals(jc.MoldName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        log.Error("[{0}] Command : Mold name [{1}] mismatch ([{2}] <> [{3}]) on job card {4} for MOLD_REQ!", ID, moldId, mold.Name, jc.MoldName, jcardId);
                        return outMsg;
                    }
                    jMoldName = jc.MoldName;
                }
                else
                {
                    iChen.Persistence.Server.Mold mold = await dataStore.GetMold(moldId).ConfigureAwait(false);
                    if (mold == null)
                    {
                        log.Error("[{0}] Command : Mold ID {1} not found for MOLD_REQ!", ID, moldId);
                        return outMsg;
                    }
                    jMoldName = mold.Name;
                }

                byte[] byData;
                // CDC molds are read back as the sparse map and encoded by the dictionary
                // overload. Other types use the dense array overload.
                if (m_ControllerType.DisjointedMoldData)
                {
                    IReadOnlyDictionary<ushort, ushort> moldData = await dataStore.GetRawMoldSettings(moldId).ConfigureAwait(false);
                    byData = m_ControllerType.WriteMoldStream(moldData);
                    log.Debug("[{0}] Raw Mold Data [{1}] Loaded, Num = {2}, Size = {3} bytes.", ID, jMoldName, moldData.Count, byData.Length);
                    log.Debug("[{0}] --------- Upload Raw Mold Data [{1}] Begin ---------", ID, jMoldName);
                    foreach (KeyValuePair<ushort, ushort> kv in moldData)
                        log.Debug("> {0}={1}", kv.Key, kv.Value);
                    log.Debug("[{0}] --------- Upload Raw Mold Data [{1}] End ---------", ID, jMoldName);
                }
                else
                {
                    ushort[] moldData = await dataStore.GetMoldSettings(moldId).ConfigureAwait(false);
                    byData = m_ControllerType.WriteMoldStream(moldData);
                    log.Debug("[{0}] Mold Data [{1}] Loaded, Num = {2}, Size = {3} bytes.", ID, jMoldName, moldData.Length, byData.Length);
                    log.Debug("[{0}] --------- Upload Mold Data [{1}] Begin ---------", ID, jMoldName);
                    for (int intx = 0; intx < moldData.Length; intx++)
                        log.Debug("> {0}={1}", intx, moldData[intx]);
                    log.Debug("[{0}] --------- Upload Mold Data [{1}] End ---------", ID, jMoldName);
                }
                outMsg = controllerSendMsgFactory().With(x =>
                {
                    x.Header = msgHeaderFactory();
                    x.Header.CommandID = (int)MSGCOMMAND_S2C.MOLDDATA;
                    x.Header.Priority = MsgHeader.PRIORITY_HIGHEST;
                    // The length goes out in characters, which HandleMoldData on the receiving
                    // side multiplies by the character width.
                    x.Header.Arg1 = jMoldName.Length.GetByteArrayFromValue();

                    // The name bytes come first, immediately followed by the parameter stream,
                    // with no separator.
                    byte[] namedata = TextEncoding.GetBytes(jMoldName);
                    byte[] data = new byte[namedata.Length + byData.Length];
                    System.Array.Copy(namedata, 0, data, 0, namedata.Length);
                    System.Array.Copy(byData, 0, data, namedata.Length, byData.Length);
                    x.Data = data;
                    if (x.Data != null)
                    {
                        x.Header.MsgLen += (ushort)x.Data.Length;
                    }
                    x.IP = IP;
                    x.Port = arg.Port;
                    x.Priority = x.Header.Priority;
                    x.ClientType = ClientType;
                    x.ControllerType = ControllerType;
                    x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
                });
            }
            return outMsg;
        }

        /// <summary>
        /// Adopts the new operating mode only for a matching session with a counter above the last
        /// status. Terminals, cache, event and cloud are updated either way with whatever mode is
        /// now held. No reply is sent.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleOpModeChange(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;

            ControllerSendMsgEventArgs outMsg = null;

            OPMODE opMode_new = (OPMODE)header.Arg1.Get32BitsValueFromByteArray();
            OPMODE opMode_old = (OPMODE)header.Arg2.Get32BitsValueFromByteArray();
            log.Debug("[{0}] Command : OPMODE_CHANGE, {1} -> {2}", ID, opMode_old, opMode_new);

            // Arg2's old mode is only logged. The new mode replaces the current one without
            // comparing the two.
            if (SessionId == header.SessionID && header.Counter > m_LastStatusUpdateCounter)
                OpMode = opMode_new;

            TerminalSendMsgEventArgs tMsg = new TerminalSendMsgEventArgs().With(x =>
            {
                x.Message = new iChen.OpenProtocol.ControllerStatusMessage(SerialId, OP_Opmode, ConvertToLocalTime(header.EventTime), (int)MsgHeader.PRIORITY_HIGH);
                x.IP = IP;
                x.Port = arg.Port;
                x.Priority = MsgHeader.PRIORITY_HIGH;
                x.ClientType = ClientType;
                x.ToInQueue = true;
                x.Filter = FilterBuilder.BuildFilter(OrgId, CLIENT_TYPE.TERMINAL);
            });
            OnControllerSendMsgEvent(tMsg);

            await cacheService.SetFieldInt(SerialId, "OP_Opmode", (int)OP_Opmode).ConfigureAwait(false);
            OnUpdateControllerEvent(new UpdateControllerEventArgs() { Controller = new ControllerInfo(this), Field = "OpMode" });
            this.cloudStoreService.WriteOpModeChange(OrgId, SerialId, $"{IP}:{Port}", (int)OperatorId, OpModeMapping[OpMode], ConvertToControllerTime(header.EventTime));

            return outMsg;
        }

        /// <summary>
        /// Adopts a new job mode under the same session and counter checks as operating modes. It
        /// answers with COUNTABLEFLAG_CHANGE only when the change was applied. Terminal, cache,
        /// event and cloud updates happen regardless.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleJobModeChange(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;

            ControllerSendMsgEventArgs outMsg = null;

            JOBMODE jmode = (JOBMODE)header.Arg1.Get32BitsValueFromByteArray();
            JOBMODE old_jmode = (JOBMODE)header.Arg2.Get32BitsValueFromByteArray();
            log.Debug("[{0}] Command : JOBMODE_CHANGE, {1} -> {2}", ID, old_jmode, jmode);

            if (SessionId == header.SessionID && header.Counter > m_LastStatusUpdateCounter)
            {
                JobMode = jmode;

                bool countable;
                // Same countable rule as STATUS_REPLY: Ai counts only ID02, and other types ask
                // the data store.
                if (!m_ControllerType.GetCountableFlag(JobMode, out countable)) countable = dataStore.GetJobModeCountable(OP_Jobmode, OP_Language);

                outMsg = controllerSendMsgFactory().With(x =>
                {
                    x.Header = msgHeaderFactory();
                    x.Header.CommandID = (int)MSGCOMMAND_S2C.COUNTABLEFLAG_CHANGE;
                    x.Header.Priority = MsgHeader.PRIORITY_HIGHEST;
                    x.Header.Arg1 = ((int)JobMode).GetByteArrayFromValue();
                    x.Header.Arg2 = (countable ? 1 : 0).GetByteArrayFromValue();
                    if (x.Data != null)
                    {
                        x.Header.MsgLen += (ushort)x.Data.Length;
                    }
                    x.IP = IP;
                    x.Port = arg.Port;
                    x.Priority = x.Header.Priority;
                    x.ClientType = ClientType;
                    x.ControllerType = ControllerType;
                    x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
                });
            }

            TerminalSendMsgEventArgs tMsg = new TerminalSendMsgEventArgs().With(x =>
            {
                x.Message = new iChen.OpenProtocol.ControllerStatusMessage(SerialId, OP_Jobmode, ConvertToLocalTime(header.EventTime), (int)MsgHeader.PRIORITY_HIGH);
                x.IP = IP;
                x.Port = arg.Port;
                x.Priority = MsgHeader.PRIORITY_HIGH;
                x.ClientType = ClientType;
                x.ToInQueue = true;
                x.Filter = FilterBuilder.BuildFilter(OrgId, CLIENT_TYPE.TERMINAL);
            });
            OnControllerSendMsgEvent(tMsg);

            await cacheService.SetFieldInt(SerialId, "OP_Jobmode", (int)OP_Jobmode).ConfigureAwait(false);
            OnUpdateControllerEvent(new UpdateControllerEventArgs() { Controller = new ControllerInfo(this), Field = "JobMode" });
            this.cloudStoreService.WriteJobModeChange(OrgId, SerialId, $"{IP}:{Port}", (int)OperatorId, JobModeMapping[JobMode], ConvertToControllerTime(header.EventTime));
            return outMsg;
        }

        /// <summary>
        /// Returns the localized names of job modes 1 to 15, joined by '@' in slot order. The
        /// language comes from Arg1 and must exist in OpLanguageMapping, otherwise the lookup
        /// throws. This is one of the commands allowed before JOIN.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleJobModeListReq(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;

            ControllerSendMsgEventArgs outMsg = null;
            uint langId = header.Arg1.Get32BitsValueFromByteArray();

            log.Debug("[{0}] Command : JOBMODE_LIST_REQ.", ID);

            if (SessionId == header.SessionID)
            {
                IReadOnlyDictionary<iChen.OpenProtocol.JobModes, string> jobModeDict = dataStore.GetJobModeList(OpLanguageMapping[(LANGUAGE)langId]);
                // Fixed at fifteen slots. A slot with no name stays null, and string.Join writes
                // it as empty, so names for 1 and 3 give "A@@C" followed by twelve more '@'.
                string[] jobModeList = new string[15];
                foreach (var jobmode in jobModeDict)
                {
                    int index = (int)jobmode.Key;
                    // Keys whose numeric value falls outside 1 to 15 are left out.
                    if (index < 1 || index > 15) continue;
                    jobModeList[index - 1] = jobmode.Value;
                }
                string list = string.Join("@", jobModeList);

                outMsg = controllerSendMsgFactory().With(x =>
                {
                    x.Header = msgHeaderFactory();
                    x.Header.CommandID = (int)MSGCOMMAND_S2C.JOBMODE_LIST_REPLY;
                    x.Header.Priority = MsgHeader.PRIORITY_HIGHEST;
                    // Always reports fifteen entries, whatever the data store returned.
                    x.Header.Arg1 = jobModeList.Length.GetByteArrayFromValue();
                    x.Data = TextEncoding.GetBytes(list);
                    if (x.Data != null)
                    {
                        x.Header.MsgLen += (ushort)x.Data.Length;
                    }
                    x.IP = IP;
                    x.Port = arg.Port;
                    x.Priority = x.Header.Priority;
                    x.ClientType = ClientType;
                    x.ControllerType = ControllerType;
                    x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
                });
            }
            return outMsg;
        }
        
        /// <summary>
        /// Switches the current job card to one the terminals supplied earlier. It updates mold
        /// name and job card number, tells terminals, updates the cache and records the change with
        /// the first matching stored mold's Guid, or Guid.Empty when none match.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleJobCardChange(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;

            ControllerSendMsgEventArgs outMsg = null;
            int jCardId = header.Arg1.Get32BitsSignedValueFromByteArray();
            log.Debug("[{0}] Command : JOBCARD_CHANGE, Job Card ID = {1}.", ID, jCardId);

            if (SessionId == header.SessionID)
            {
                JobCardInfo jc;
                // An ID not in the current job card list changes nothing and sends nothing.
                if (!m_JobCardDict.TryGetValue(jCardId, out jc))
                {
                    log.Info("[{0}] WARNING : New Job Card ID {1} is unknown!", ID, jCardId);
                    return outMsg;
                }

                // Whitespace-only values are stored as null, consistent with the null-means-absent
                // rule on these properties.
                MoldName = !string.IsNullOrWhiteSpace(jc.MoldName) ? jc.MoldName.Trim() : null;
                JobCardId = !string.IsNullOrWhiteSpace(jc.JobCardNum) ? jc.JobCardNum.Trim() : null;
                
                TerminalSendMsgEventArgs tMsg = new TerminalSendMsgEventArgs().With(x =>
                {
                    x.Message = new iChen.OpenProtocol.ControllerStatusMessage(SerialId, jc.JobCardNum, jc.MoldName, default(DateTime), 0);
                    x.IP = IP;
                    x.Port = arg.Port;
                    x.Priority = MsgHeader.PRIORITY_HIGH;
                    x.ClientType = ClientType;
                    x.ToInQueue = true;
                    x.Filter = FilterBuilder.BuildFilter(OrgId, CLIENT_TYPE.TERMINAL);
                });
                OnControllerSendMsgEvent(tMsg);

                await cacheService.SetFieldString(SerialId, "MoldName", MoldName).ConfigureAwait(false);
                await cacheService.SetFieldString(SerialId, "JobCardId", JobCardId).ConfigureAwait(false);
                OnUpdateControllerEvent(new UpdateControllerEventArgs() { Controller = new ControllerInfo(this), Field = "JobCardId" });

                IList<iChen.Persistence.Server.Mold> moldList = await dataStore.GetMoldList(SerialId, jc.MoldName).ConfigureAwait(false);
                this.cloudStoreService.WriteJobCardChange(OrgId, SerialId, $"{IP}:{Port}", (int)OperatorId, jc.JobCardNum, moldList.Count > 0 ? moldList[0].Guid : Guid.Empty, ConvertToControllerTime(header.EventTime));
            }

            return outMsg;
        }

        /// <summary>
        /// Takes a terminal's job card list, replaces the job card dictionary and forwards the list
        /// to the controller as JOBCARD_LIST_REPLY, re-encoded in the controller's text encoding.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleControllerJobCardsListReply(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;
            ControllerSendMsgEventArgs outMsg = null;
            // Arg2 is the number of job cards the terminal announces. The list must contain
            // exactly that many non-empty records.
            uint itemNum = header.Arg2.Get32BitsValueFromByteArray();
            string jobCardList = "";
            if (addInData.Length != 0)
            {
                jobCardList = System.Text.Encoding.Unicode.GetString(addInData).TrimEnd('\0');
            }

            // Empty entries from consecutive NULs are discarded before counting.
            string[] jobcardArray = jobCardList.Split('\0').Where(jc => !string.IsNullOrEmpty(jc)).ToArray();

            if (jobcardArray.Length != itemNum)
            {
                log.Error("[{0}] JobCard count mismatch ({1} <> {2}) for CONTROLLER_JOBCARDLIST_REPLY!", ID, jobcardArray.Length, itemNum);
                return outMsg;
            }

            // The old list is dropped before parsing. The new cards become the whole set used by
            // job card control.
            m_JobCardDict.Clear();
            foreach (string jc in jobcardArray)
            {
                // Each record needs six '@' fields. Any other count stops processing without a
                // reply.
                string[] data = jc.Split('@');
                if (data.Length != 6)
                {
                    log.Error("[{0}] Jobcard format error ({1} fields) for CONTROLLER_JOBCARDLIST_REPLY!", ID, data.Length);
                    return outMsg;
                }
                // Non-numeric ID, progress or total makes Int32.Parse throw, and ProcessInMsg logs
                // it.
                var jobCard = new JobCardInfo()
                {
                    JobCardId = Int32.Parse(data[0]),
                    JobCardNum = data[1],
                    MoldName = data[2],
                    Progress = Int32.Parse(data[4]),
                    Total = Int32.Parse(data[5])
                };

                // Add throws ArgumentException for a duplicate job card ID in the same list.
                m_JobCardDict.Add(jobCard.JobCardId, jobCard);
            }
               
            log.Debug("[{0}] Command : CONTROLLER_JOBCARDLIST_REPLY.", ID);

            outMsg = controllerSendMsgFactory().With(x =>
            {
                x.Header = msgHeaderFactory();
                x.Header.CommandID = (int)MSGCOMMAND_S2C.JOBCARD_LIST_REPLY;
                x.Header.Priority = MsgHeader.PRIORITY_HIGHEST;
                x.Header.Arg1 = this.SerialId.GetByteArrayFromValue();
                x.Header.Arg2 = header.Arg2; // Number of job cards.
                // The list text is sent on unchanged, only re-encoded with this controller's
                // encoding.
                x.Data = this.TextEncoding.GetBytes(jobCardList);
                if (x.Data != null)
                {
                    x.Header.MsgLen += (ushort)x.Data.Length;
                }
                x.IP = IP;
                x.Port = Port;
                x.Priority = x.Header.Priority;
                x.ClientType = ClientType;
                x.ControllerType = ControllerType;
                x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
            });
            return outMsg;
        }

        /// <summary>
        /// Forwards the controller's request for job cards to the organisation's terminals and
        /// returns nothing. A later CONTROLLER_JOBCARDLIST_REPLY goes through
        /// HandleControllerJobCardsListReply, which refills the list and answers the controller.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleJobCardListReq(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;

            ControllerSendMsgEventArgs outMsg = null;

            log.Debug("[{0}] Command : JOBCARD_LIST_REQ.", ID);

            if (SessionId == header.SessionID)
            {
                TerminalSendMsgEventArgs tMsg = new TerminalSendMsgEventArgs().With(x =>
                {
                    x.Message = new iChen.OpenProtocol.RequestJobCardsListMessage(SerialId, (int)MsgHeader.PRIORITY_HIGH);
                    x.IP = IP;
                    x.Port = arg.Port;
                    x.Priority = MsgHeader.PRIORITY_HIGH;
                    x.ClientType = ClientType;
                    x.ToInQueue = true;
                    x.Filter = FilterBuilder.BuildFilter(OrgId, CLIENT_TYPE.TERMINAL);
                });
                OnControllerSendMsgEvent(tMsg);
            }
            return outMsg;
        }

        /// <summary>
        /// Lists the stored molds whose name matches the requested job card's mold. It answers
        /// JOBCARD_REPLY in the same format as the mold list, echoing the card ID.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleJobCardReq(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;

            ControllerSendMsgEventArgs outMsg = null;
            int jCardId = header.Arg1.Get32BitsSignedValueFromByteArray();

            log.Debug("[{0}] Command : JOBCARD_REQ, Job Card ID = [{1}].", this.ID, jCardId);

            if (SessionId == header.SessionID)
            {
                // Non-positive IDs and IDs missing from the current job card list are logged and
                // get no reply.
                if (jCardId <= 0)
                {
                    log.Info("[{0}] WARNING : No Job Card specified!", ID);
                    return outMsg;
                }

                JobCardInfo jobCard;
                if (!m_JobCardDict.TryGetValue(jCardId, out jobCard))
                {
                    log.Info("[{0}] WARNING : JOBCARD_REQ Job Card ID [{1}] not found!", ID, jCardId);
                    return outMsg;
                }
                // The lookup is by the job card's mold name for this serial, so several stored
                // versions may be returned.
                IList<iChen.Persistence.Server.Mold> moldList = await dataStore.GetMoldList(SerialId, jobCard.MoldName).ConfigureAwait(false);
                string data = string.Join("\0", moldList.Select((mold, x) => string.Format(m_ControllerType.JobCardMoldFormat, mold.ID, mold.Name, this.ID, DateTime.SpecifyKind(mold.Modified ?? mold.Created, DateTimeKind.Local).ToUniversalTime().Add(TimeZoneOffset).ToString("yyyy/MM/dd"), DateTime.SpecifyKind(mold.Modified ?? mold.Created, DateTimeKind.Local).ToUniversalTime().Add(TimeZoneOffset).ToString("HH:mm:ss"), this.Version.Major, this.Version.Minor, x+1)));

                log.Debug("[{0}] JOBCARDLIST = [{1}].", ID, data.Replace("\0", "\\0"));

                outMsg = controllerSendMsgFactory().With(x =>
                {
                    x.Header = msgHeaderFactory();
                    x.Header.CommandID = (int)MSGCOMMAND_S2C.JOBCARD_REPLY;
                    x.Header.Priority = MsgHeader.PRIORITY_HIGHEST;
                    // The original bytes of the card ID are echoed unchanged.
                    x.Header.Arg1 = header.Arg1;
                    x.Header.Arg2 = moldList.Count.GetByteArrayFromValue();
                    x.Data = TextEncoding.GetBytes(data);
                    if (x.Data != null)
                    {
                        x.Header.MsgLen += (ushort)x.Data.Length;
                    }
                    x.IP = IP;
                    x.Port = arg.Port;
                    x.Priority = x.Header.Priority;
                    x.ClientType = ClientType;
                    x.ControllerType = ControllerType;
                    x.Filter = FilterBuilder.BuildFilter(x.IP, x.Port, x.ClientType);
                });
            }
            return outMsg;
        }

        /// <summary>
        /// Forwards a controller action to terminals with an ID offset by controller family, so
        /// actions from different families do not collide. Ai_12 action 5 becomes 2005. No reply is
        /// sent.
        /// </summary>
        protected virtual async System.Threading.Tasks.Task<ControllerSendMsgEventArgs> HandleActionChange(ControllerSocketRecvMsgEventArgs arg)
        {
            var header = arg.Header;
            var addInData = arg.Data;
            ControllerSendMsgEventArgs outMsg = null;

            uint ActID = header.Arg1.Get32BitsValueFromByteArray();
            uint ActID2 = header.Arg2.Get32BitsValueFromByteArray();
            uint ActID3 = header.Arg3.Get32BitsValueFromByteArray();
            uint ActID4 = header.Arg4.Get32BitsValueFromByteArray();

            log.Debug("[{0}] Command : ACTION_CHANGE, Action = {1}, Aux = {2},{3},{4}", ID, ActID, ActID2, ActID3, ActID4);

            if (SessionId == header.SessionID)
            {
                // Switches on the exact Type, not the family's canonical type, so CDC3000 falls to
                // the default branch without an offset.
                switch (ControllerType)
                {
                    case CONTROLLERTYPE.Ai_01:
                    case CONTROLLERTYPE.Ai_02:
                        ActID = ActID + 1000;
                        break;
                    case CONTROLLERTYPE.Ai_11:
                    case CONTROLLERTYPE.Ai_12:
                    case CONTROLLERTYPE.CPC_60:
                    case CONTROLLERTYPE.MPC_60:
                        ActID = ActID + 2000;
                        break;
                    case CONTROLLERTYPE.CDC2KWin:
                        ActID = ActID + 3000;
                        break;
                    // Types without an offset drop action 0 and forward any other ID unchanged.
                    default:
                        if (ActID == 0) return null;
                        break;
                }

                TerminalSendMsgEventArgs tMsg = new TerminalSendMsgEventArgs().With(x =>
                {
                    x.Message = new iChen.OpenProtocol.ControllerActionMessage(SerialId, ActID, ConvertToLocalTime(header.EventTime), 0);
                    x.IP = IP;
                    x.Port = arg.Port;
                    x.Priority = MsgHeader.PRIORITY_HIGH;
                    x.ClientType = ClientType;
                    x.ToInQueue = true;
                    x.Filter = FilterBuilder.BuildFilter(OrgId, CLIENT_TYPE.TERMINAL);
                });
                OnControllerSendMsgEvent(tMsg);
            }
            return outMsg;
        }

        #endregion Controller Message Communication Handlers
        //==============================

        #region Controller Type Variants

        private static IControllerType CreateControllerType(CONTROLLERTYPE type)
        {
            // Families are checked in order Ai, CDC, R3K. A type none of them accepts returns
            // null, and JOIN then refuses the controller.
            IControllerType controllerType = null;
            if (Ai.IsValidFor(type)) controllerType = new Ai(type);
            else if (CDC.IsValidFor(type)) controllerType = new CDC(type);
            else if (R3K.IsValidFor(type)) controllerType = new R3K(type);
            return controllerType;
        }
        
        /// <summary>
        /// Everything that varies between controller families. The dispatcher and handlers reach it
        /// only through this interface.
        /// </summary>
        private interface IControllerType
        {
            /// <summary>
            /// The exact type in use, which Ai may refine after mold detection. Type-specific
            /// switches and protocol mapping use it.
            /// </summary>
            CONTROLLERTYPE Type { get; }
            /// <summary>
            /// The family's representative type. HandleJOIN uses it for family-wide rules such as
            /// version masking and model splitting.
            /// </summary>
            CONTROLLERTYPE CanonicalType { get; }

            string Firmware { get; }
            string ProgramId { get; }
            Encoding TextEncoding { get; }
            UInt32 TextCharacterWidth { get; }
            /// <summary>
            /// Format for one mold list entry. Arguments are ID, name, serial, date, time, major
            /// version, minor version and a 1-based position.
            /// </summary>
            string JobCardMoldFormat { get; }
            /// <summary>
            /// Returns false when the type has no rule, telling the caller to ask the data store.
            /// When it returns true, countable holds the answer.
            /// </summary>
            bool GetCountableFlag(JOBMODE jobmode, out bool countable);

            /// <summary>
            /// Upper bound in timer ticks for the ALIVE send interval. JOIN applies it only when it
            /// is below the configured value.
            /// </summary>
            int MaximumAliveInterval { get; }

            bool NeedStatusRequestAfterJoin { get; }
            bool NeedMoldDataRequestAfterJoin { get; }

            /// <summary>
            /// Converts a raw controller or system access level into the level reported to the
            /// controller. 0 means no access.
            /// </summary>
            uint MapUserLevel(uint level);

            bool CheckCycleDataNumber { get; }
            string MapCycleDataName(string name);
            double MapCycleDataValue(string name, int value);

            /// <summary>
            /// Lets a type learn its firmware model from a mold summary. The base version does
            /// nothing.
            /// </summary>
            void DetectMoldDataModel(IReadOnlyDictionary<string, double> data);
            string MapMoldDataName(string name);
            double MapMoldDataValue(string name, uint value);
            /// <summary>
            /// True for types whose molds are a sparse key-to-value map. It selects both the
            /// storage call and the WriteMoldStream overload.
            /// </summary>
            bool DisjointedMoldData { get; }
            /// <summary>
            /// True when mold parameter names are hex text. It affects parsing in
            /// ConstructMoldDataSet and key writing in the base stream writers.
            /// </summary>
            bool HexMoldVariables { get; }
            /// <summary>
            /// False means mold summaries carry no name and Arg1 is ignored.
            /// </summary>
            bool MoldSummaryHasMoldName { get; }

            /// <summary>
            /// Decodes parameters starting at offset, the first byte after any mold name in the
            /// payload.
            /// </summary>
            IDictionary<string, double> ReadMoldStream(byte[] moldArray, int offset);
            byte[] WriteMoldStream(ushort[] moldParameters);
            byte[] WriteMoldStream(IReadOnlyDictionary<ushort, ushort> moldParameters);
        }

        /// <summary>
        /// Defaults shared by all families: ASCII text of width 1, no alive limit, mold summary
        /// after JOIN, checked cycle counts, decimal names, and 8-byte stream items with 4-byte
        /// names and 32-bit integer values.
        /// </summary>
        private abstract class ControllerTypeBase : IControllerType
        {
            public abstract bool IsValidType(CONTROLLERTYPE type);
            public abstract CONTROLLERTYPE CanonicalType { get; }
            public virtual CONTROLLERTYPE Type { get; private set; }
            public virtual Encoding TextEncoding { get { return Encoding.ASCII; } }
            public virtual UInt32 TextCharacterWidth { get { return 1; } }
            public virtual int MaximumAliveInterval { get { return Int32.MaxValue; } }
            public virtual bool NeedStatusRequestAfterJoin { get { return false; } }
            public virtual bool NeedMoldDataRequestAfterJoin { get { return true; } }
            /// <summary>
            /// Clamps to 0 to 10. A level of 15 becomes 10.
            /// </summary>
            public virtual uint MapUserLevel(uint level) { return Math.Max(Math.Min(level, 10), 0); }
            public virtual bool CheckCycleDataNumber { get { return true; } }
            public virtual bool MoldSummaryHasMoldName { get { return true; } }
            public virtual string Firmware { get { return null; } }
            public virtual string ProgramId { get { return null; } }
            /// <summary>
            /// Date and time share one field separated by a space, giving six '@'-separated fields.
            /// </summary>
            public virtual string JobCardMoldFormat { get { return "{0}@{1}@{2}@{3} {4}@{5}@{6}"; } }

            /// <summary>
            /// Calls the virtual IsValidType before the derived constructor body runs. The shown
            /// overrides only call static IsValidFor, so this is safe at that point. A mismatched
            /// type throws ArgumentOutOfRangeException.
            /// </summary>
            public ControllerTypeBase(CONTROLLERTYPE type)
            {
                if (IsValidType(type)) Type = type;
                else throw new ArgumentOutOfRangeException("type", "Invalid controller type: " + type);
            }

            public virtual string MapCycleDataName(string name)
            {
                // An empty name is returned unchanged.
                if (name.Length <= 0) return name;
                // A name starting with a letter below code 255 or an underscore stays as it is.
                // Anything else is prefixed, so "1A" becomes "_1A".
                if ((name[0] < 255) && (Char.IsLetter(name[0]) || name[0] == '_')) return name;
                return "_" + name;
            }

            public virtual double MapCycleDataValue(string name, int value)
            {
                return value;
            }

            public virtual void DetectMoldDataModel(IReadOnlyDictionary<string, double> data)
            {
                // Do nothing if not needed.
            }

            public virtual string MapMoldDataName(string name)
            {
                return name;
            }

            public virtual double MapMoldDataValue(string name, uint value)
            {
                return value;
            }

            public virtual bool DisjointedMoldData { get { return false; } }
            public virtual bool HexMoldVariables { get { return false; } }

            /// <summary>
            /// The base layout reads names as up to four ASCII characters, through the (false,
            /// false) String-Set mode, with 32-bit signed integer values.
            /// </summary>
            public virtual IDictionary<string, double> ReadMoldStream(byte[] moldArray, int offset)
            {
                return ReadMoldStreamInternal(moldArray, offset, false, false);
            }
            public virtual byte[] WriteMoldStream(ushort[] moldParameters)
            {
                return WriteMoldStreamInternal(moldParameters, false, false);
            }
            /// <summary>
            /// Sparse molds are not supported here. CDC is the only shown type that overrides this.
            /// </summary>
            public virtual byte[] WriteMoldStream(IReadOnlyDictionary<ushort, ushort> moldParameters)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// No opinion by default, so callers use the data store's rule.
            /// </summary>
            public virtual bool GetCountableFlag(JOBMODE jobmode, out bool countable)
            {
                countable = false;
                return false;
            }

            /// <summary>
            /// Reads fixed 8-byte items: a 4-byte name field, then a 4-byte value. isBitIndex null
            /// decodes names from numbers, false as ASCII, true as decimal integers. isFloat
            /// chooses float or signed integer values.
            /// </summary>
            protected IDictionary<string, double> ReadMoldStreamInternal(byte[] moldArray, int offset, bool? isBitIndex, bool isFloat)
            {
                int variableLength = sizeof(UInt32), itemLength = sizeof(UInt32) + variableLength;
                // A trailing partial item is ignored. Twenty bytes after offset give two items,
                // and the last four bytes are never read.
                int numMoldParameters = (moldArray.Length - offset) / itemLength;
                IDictionary<string, double> data = new Dictionary<string, double>();

                byte[] variableNameArray = new byte[variableLength], valueArray = new byte[sizeof(UInt32)];

                for (int Inx = 0; Inx < numMoldParameters; ++Inx)
                {
                    Array.Copy(moldArray, offset + variableLength, valueArray, 0, valueArray.Length);
                    string moldVarName;
                    if (!isBitIndex.HasValue) // Non-Set
                    {
                        Array.Copy(moldArray, offset, variableNameArray, 0, variableNameArray.Length);
                        uint intVal = variableNameArray.Get32BitsValueFromByteArray();
                        // A name field whose integer form has a zero low byte is a number shifted
                        // left by eight: 0x00000500 gives "5". Otherwise the four bytes are read
                        // as ASCII text.
                        if ((intVal & 0xFF) == 0)
                            moldVarName = (intVal >> 8).ToString();
                        else
                            moldVarName = Encoding.ASCII.GetString(variableNameArray).TrimEnd('\0');
                    }
                    else if (!isBitIndex.Value) // String-Set
                    {
                        // The String-Set mode reads the four bytes as ASCII and strips trailing
                        // NULs.
                        moldVarName = Encoding.ASCII.GetString(moldArray, offset, variableLength).TrimEnd('\0');
                    }
                    else // Integer-Set
                    {
                        Array.Copy(moldArray, offset, variableNameArray, 0, variableNameArray.Length);
                        moldVarName = variableNameArray.Get32BitsValueFromByteArray().ToString();
                    }

                    // Items with blank names are skipped but still advance the offset.
                    if (string.IsNullOrWhiteSpace(moldVarName))
                    {
                        offset += itemLength;
                        continue;
                    }

                    // A repeated name overwrites the earlier value.
                    data[moldVarName] = isFloat ? valueArray.GetFloatValueFromByteArray() : (double)valueArray.Get32BitsSignedValueFromByteArray();
                    offset += itemLength;
                }
                return data;
            }

            /// <summary>
            /// Writes a dense array as 8-byte items keyed by position. The three key modes match
            /// ReadMoldStreamInternal. For index 5, Non-Set writes 5 shifted left by 8, which the
            /// reader's Non-Set branch turns back into "5".
            /// </summary>
            protected byte[] WriteMoldStreamInternal(ushort[] moldParameters, bool? isBitIndex, bool isFloat)
            {
                int index = 0, offset = 0;
                int arrayLen = moldParameters.Length;
                int variableLength = sizeof(UInt32), itemLength = sizeof(UInt32) + variableLength;
                byte[] buff = new byte[arrayLen * itemLength];

                foreach (var mold in moldParameters)
                {
                    if (!isBitIndex.HasValue) // Non-Set
                    {
                        // Shifting leaves the low byte zero, which is how the reader recognises a
                        // numeric name.
                        Array.Copy((index << 8).GetByteArrayFromValue(), 0, buff, offset, 4);
                    }
                    else if (isBitIndex.Value) // Integer-Set
                    {
                        Array.Copy(index.GetByteArrayFromValue(), 0, buff, offset, 4);
                    }
                    else // String-Set
                    {
                        // In String-Set mode the position is written as text. Hex types write four
                        // hex digits, so index 255 becomes "00FF".
                        byte[] key = Encoding.ASCII.GetBytes(HexMoldVariables ? index.ToString("X4") : index.ToString());
                        if (key.Length > variableLength) continue;
                        Array.Copy(key, 0, buff, offset, key.Length);
                    }
                    // Values are written as float or 32-bit integer, matching the reader's isFloat
                    // choice.
                    Array.Copy(isFloat ? Convert.ToSingle(mold).GetByteArrayFromValue() : Convert.ToInt32(mold).GetByteArrayFromValue(), 0, buff, offset + variableLength, 4);
                    ++index;
                    offset += itemLength;
                }
                return buff;
            }

            /// <summary>
            /// Writes a sparse map as 8-byte items: a four-character ASCII key, then a 32-bit
            /// integer value. Hex types format keys with X4, so every ushort key is exactly four
            /// characters.
            /// </summary>
            protected byte[] WriteMoldStreamInternal(IReadOnlyDictionary<ushort, ushort> moldParameters)
            {
                int offset = 0;
                int mapLength = moldParameters.Count;
                int variableLength = sizeof(UInt32), itemLength = sizeof(UInt32) + variableLength;
                byte[] buff = new byte[mapLength * itemLength];

                foreach (var mold in moldParameters)
                {
                    byte[] key = Encoding.ASCII.GetBytes(HexMoldVariables ? mold.Key.ToString("X4") : mold.Key.ToString());
                    // Decimal keys above 9999 need five characters and are left out.
                    if (key.Length > variableLength)
                    {
                        continue;
                    }
                    Array.Copy(key, 0, buff, offset, key.Length);
                    Array.Copy(Convert.ToInt32(mold.Value).GetByteArrayFromValue(), 0, buff, offset + variableLength, 4);
                    offset += itemLength;
                }
                return buff;
            }
        }

        #region Controller Type Variant 01 - CBmold

        /// <summary>
        /// The Ai family: Ai_01, Ai_02, Ai_11, Ai_12, CPC_60 and MPC_60. It refines its exact type
        /// and firmware by counting mold summary parameters, then maps numeric mold indices to
        /// named variables through per-firmware tables loaded from an embedded resource.
        /// </summary>
        private class Ai : ControllerTypeBase
        {
            /// <summary>
            /// Position n–1 holds the name for cycle index n. The list has 64 entries, and valid
            /// indices run from 1 to 64.
            /// </summary>
            private static readonly IReadOnlyList<string> CycleVariableNames;
            private static readonly IDictionary<string, IList<string>> MappingTable;
            private static readonly IDictionary<string, IDictionary<string, ushort>> DecimalPlaces;

            /// <summary>
            /// Runs once per process before the first Ai is used. An exception here, such as a
            /// decimal field that does not parse, surfaces as TypeInitializationException on every
            /// later use of the class.
            /// </summary>
            static Ai()
            {
                CycleVariableNames = new[]{"Z_QDGODCNT"
                ,"Z_QDCYCTIM"
                ,"Z_QDINJTIM"
                ,"Z_QDPLSTIM"
                ,"Z_QDINJENDPOS"
                ,"Z_QDPLSENDPOS"
                ,"Z_QDFLAG"
                ,"Z_QDPRDCNT"
                ,"Z_QDCOLTIM"
                ,"Z_QDMLDOPNTIM"
                ,"Z_QDMLDCLSTIM"
                ,"Z_QDVPPOS"
                ,"Z_QDMLDOPNENDPOS"
                ,"Z_QDMAXINJSPD"
                ,"Z_QDMAXPLSRPM"
                ,"Z_QDNOZTEMP"
                ,"Z_QDTEMPZ01"
                ,"Z_QDTEMPZ02"
                ,"Z_QDTEMPZ03"
                ,"Z_QDTEMPZ04"
                ,"Z_QDTEMPZ05"
                ,"Z_QDTEMPZ06"
                ,"Z_QDBCKPRS"
                ,"Z_QDHLDTIM"
                ,"Z_QDCPT01"
                ,"Z_QDCPT02"
                ,"Z_QDCPT03"
                ,"Z_QDCPT04"
                ,"Z_QDCPT05"
                ,"Z_QDCPT06"
                ,"Z_QDCPT07"
                ,"Z_QDCPT08"
                ,"Z_QDCPT09"
                ,"Z_QDCPT10"
                ,"Z_QDCPT11"
                ,"Z_QDCPT12"
                ,"Z_QDCPT13"
                ,"Z_QDCPT14"
                ,"Z_QDCPT15"
                ,"Z_QDCPT16"
                ,"Z_QDCPT17"
                ,"Z_QDCPT18"
                ,"Z_QDCPT19"
                ,"Z_QDCPT20"
                ,"Z_QDCPT21"
                ,"Z_QDCPT22"
                ,"Z_QDCPT23"
                ,"Z_QDCPT24"
                ,"Z_QDCPT25"
                ,"Z_QDCPT26"
                ,"Z_QDCPT27"
                ,"Z_QDCPT28"
                ,"Z_QDCPT29"
                ,"Z_QDCPT30"
                ,"Z_QDCPT31"
                ,"Z_QDCPT32"
                ,"Z_QDCPT33"
                ,"Z_QDCPT34"
                ,"Z_QDCPT35"
                ,"Z_QDCPT36"
                ,"Z_QDCPT37"
                ,"Z_QDCPT38"
                ,"Z_QDCPT39"
                ,"Z_QDCPT40"
                };
                // Both tables are keyed by firmware string without case, using keys like "Ai11_20"
                // built by DetectMoldDataModel.
                MappingTable = new Dictionary<string, IList<string>>(StringComparer.InvariantCultureIgnoreCase);
                DecimalPlaces = new Dictionary<string, IDictionary<string, ushort>>(StringComparer.InvariantCultureIgnoreCase);
                using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("welveTo.Controller.ControllerTypes.MappingTables.AiMoldData.txt"))
                using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Each usable line is "firmware,variable=decimals". Blank lines and lines
                        // missing ',' or '=' are skipped.
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        line = line.Trim();
                        var index = line.IndexOf(',');
                        if (index < 0) continue;
                        var firmware = line.Substring(0, index);
                        var lineString = line.Substring(index + 1);
                        index = lineString.IndexOf('=');
                        if (index < 0) continue;
                        // A line "F,V=2" appends "V" to the list for firmware "F" and records 2
                        // against "V". The order of lines for a firmware sets each variable's mold
                        // index.
                        var nDecimalPlaces = UInt16.Parse(lineString.Substring(index + 1));
                        lineString = lineString.Substring(0, index);
                        IList<string> fwMap;
                        // The first line for a firmware creates both of its tables. Later lines
                        // append, so list position follows file order.
                        if (!MappingTable.TryGetValue(firmware, out fwMap))
                        {
                            fwMap = new List<string> { lineString };
                            MappingTable[firmware] = fwMap;
                            DecimalPlaces[firmware] = new Dictionary<string, ushort>(StringComparer.InvariantCultureIgnoreCase) { { lineString, nDecimalPlaces } };
                        }
                        else
                        {
                            fwMap.Add(lineString);
                            var fwDecimalPlaces = DecimalPlaces[firmware];
                            fwDecimalPlaces[lineString] = nDecimalPlaces;
                        }
                    }
                }
            }

            /// <summary>
            /// Kept separately because the base Type setter is private, and DetectMoldDataModel
            /// must be able to replace the type after construction.
            /// </summary>
            private CONTROLLERTYPE m_Type = CONTROLLERTYPE.UNKNOWN;
            /// <summary>
            /// Null until detection succeeds. While it is null, mold names and values pass through
            /// unmapped.
            /// </summary>
            private string m_Firmware = null;

            public override string Firmware { get { return m_Firmware; } }
            public override CONTROLLERTYPE Type { get { return m_Type; } }

            public Ai(CONTROLLERTYPE type)
                : base(type)
            {
                m_Type = type;
            }

            public static bool IsValidFor(CONTROLLERTYPE type)
            {
                switch (type)
                {
                    case CONTROLLERTYPE.Ai_01:
                    case CONTROLLERTYPE.Ai_11:
                    case CONTROLLERTYPE.Ai_02:
                    case CONTROLLERTYPE.Ai_12:
                    case CONTROLLERTYPE.CPC_60:
                    case CONTROLLERTYPE.MPC_60:
                        return true;
                    default:
                        return false;
                }
            }

            public override bool IsValidType(CONTROLLERTYPE type)
            {
                return IsValidFor(type);
            }

            /// <summary>
            /// One canonical type for the whole family lets HandleJOIN apply Ai rules without
            /// listing every member.
            /// </summary>
            public override CONTROLLERTYPE CanonicalType
            {
                get { return CONTROLLERTYPE.Ai_01; }
            }
            /// <summary>
            /// Caps the ALIVE interval at 15 ticks for this family.
            /// </summary>
            public override int MaximumAliveInterval
            {
                get { return 15; }
            }
            public override Encoding TextEncoding
            {
                get { return Encoding.ASCII; }
            }
            public override UInt32 TextCharacterWidth
            {
                get { return 1; }
            }
            /// <summary>
            /// Summaries from this family carry no mold name.
            /// </summary>
            public override bool MoldSummaryHasMoldName { get { return false; } }
            /// <summary>
            /// Date and time are separate fields, and the version is written as major.minor.
            /// </summary>
            public override string JobCardMoldFormat { get { return "{0}@{1}@{2}@{3}@{4}@{5}.{6}"; } }

            /// <summary>
            /// Always decides by itself, so the data store is never asked for this family.
            /// </summary>
            public override bool GetCountableFlag(JOBMODE jobmode, out bool countable)
            {
                countable = (jobmode == JOBMODE.ID02);
                return true;
            }

            /// <summary>
            /// 1–2 maps to 1, 3–9 to 2, 10 and above to 3, and 0 to 0.
            /// </summary>
            public override uint MapUserLevel(uint pwdLevel)
            {
                if ((pwdLevel >= 1) && (pwdLevel <= 2)) return 1;
                else if ((pwdLevel >= 3) && (pwdLevel <= 9)) return 2;
                else if (pwdLevel >= 10) return 3;
                else return 0;
            }

            /// <summary>
            /// "CY" plus digits, or bare digits, select a name from CycleVariableNames: "CY2" and
            /// "2" both give "Z_QDCYCTIM". An index outside 1 to 64 gives "_" plus the original,
            /// such as "_CY99". A name starting with a letter or underscore stays unchanged.
            /// </summary>
            public override string MapCycleDataName(string name)
            {
                if (name.Length <= 0) return name;

                int index;
                // The CY prefix is tested before the letter rule, so "CY2" is translated rather
                // than kept.
                if (name.Length > 2 && name[0] == 'C' && name[1] == 'Y' && name.Skip(2).All(ch => Char.IsDigit(ch)))
                {
                    index = Int32.Parse(name.Substring(2));
                }
                else
                {
                    if ((name[0] < 255) && (Char.IsLetter(name[0]) || name[0] == '_')) return name;
                    // Mixed names are prefixed with "_" and reduced to letters, digits and
                    // underscores below code 255, so "1-a" becomes "_1a".
                    if (name.Any(ch => !Char.IsDigit(ch)))
                        return "_" + string.Join(null, name.Where(ch => ch < 255).Where(ch => (Char.IsDigit(ch) || Char.IsLetter(ch)) || (ch == '_')));
                    else
                        index = Int32.Parse(name);
                }

                if (index < 1 || index > CycleVariableNames.Count) return "_" + name;

                return CycleVariableNames[index - 1];
            }

            /// <summary>
            /// Caps values at 65535, then divides the time, position, speed and pressure names
            /// listed below by ten. 123 for Z_QDCYCTIM gives 12.3, and 70000 gives 6553.5. Name
            /// matching here is case-sensitive.
            /// </summary>
            public override double MapCycleDataValue(string name, int value)
            {
                value = Math.Min(value, 65535);
                switch (name)
                {
                    case "Z_QDCYCTIM":
                    case "Z_QDINJTIM":
                    case "Z_QDPLSTIM":
                    case "Z_QDINJENDPOS":
                    case "Z_QDPLSENDPOS":
                    case "Z_QDCOLTIM":
                    case "Z_QDMLDOPNTIM":
                    case "Z_QDMLDCLSTIM":
                    case "Z_QDVPPOS":
                    case "Z_QDMLDOPNENDPOS":
                    case "Z_QDMAXINJSPD":
                    case "Z_QDBCKPRS":
                    case "Z_QDHLDTIM":
                        return value / 10.0;
                    default:
                        return value;
                }
            }

            /// <summary>
            /// Chooses sub-type and version from the number of parameters in the summary and builds
            /// the firmware key "subType_ver", such as "Ai11_20". An unrecognised count returns
            /// early and leaves Firmware null, so detection is tried again on the next summary.
            /// </summary>
            public override void DetectMoldDataModel(IReadOnlyDictionary<string, double> data)
            {
                // Runs only until a firmware has been set. Later summaries keep the first result.
                if (Firmware != null) return;
                string subType;
                int ver;
                switch (Type)
                {
                    case CONTROLLERTYPE.Ai_01:
                    case CONTROLLERTYPE.Ai_02:
                        subType = "Ai02";
                        // Ai_01 and Ai_02 start as sub-type "Ai02". One count switches the
                        // sub-type to "Ai01".
                        switch (data.Count)
                        {
                            case 413:
                                ver = 30;
                                break;
                            case 423:
                                subType = "Ai01";
                                ver = 20;
                                break;
                            case 424:
                                ver = 40;
                                break;
                            // With this count, parameter "44" also decides the version: absent or
                            // zero gives 50, anything else 60.
                            case 425:
                                double id44;
                                if (!data.TryGetValue("44", out id44) || id44 == 0)
                                {
                                    ver = 50;
                                }
                                else
                                {
                                    ver = 60;
                                }
                                break;
                            default:
                                return;
                        }
                        break;
                    case CONTROLLERTYPE.CPC_60:
                        subType = "CPC6";
                        switch (data.Count)
                        {
                            case 987:
                                ver = 10;
                                break;
                            default:
                                return;
                        }
                        break;
                    case CONTROLLERTYPE.Ai_11:
                    case CONTROLLERTYPE.Ai_12:
                        subType = "Ai12";
                        switch (data.Count)
                        {
                            case 498:
                                subType = "Ai11";
                                ver = 10;
                                break;
                            case 635:
                                subType = "Ai11";
                                ver = 20;
                                break;
                            case 680:
                                subType = "Ai11";
                                ver = 30;
                                break;
                            case 710:
                                ver = 60;
                                break;
                            case 876:
                                ver = 70;
                                break;
                            case 972:
                                ver = 80;
                                break;
                            case 1018:
                                ver = 90;
                                break;
                            default:
                                return;
                        }
                        break;
                    default:
                        throw new ApplicationException(string.Format("Invalid controller type: [{0}]!", Type));
                }
                // Replaces the exact type, which changes ControllerType, OP_ControllerType and the
                // action offsets chosen in HandleActionChange.
                switch(subType)
                {
                    case "Ai01":
                        m_Type = CONTROLLERTYPE.Ai_01; break;
                    case "Ai02":
                        m_Type = CONTROLLERTYPE.Ai_02; break;
                    case "Ai11":
                        m_Type = CONTROLLERTYPE.Ai_11; break;
                    case "Ai12":
                        m_Type = CONTROLLERTYPE.Ai_12; break;
                    default:
                        break;
                }
                // This key selects both the name table and the decimal table for all later
                // mapping.
                m_Firmware = subType + "_" + ver;
                Console.WriteLine(string.Format("Model of Ai controller is {0}.", Type));
                Console.WriteLine(string.Format("Version of Ai controller is {0}.", Firmware));
            }

            /// <summary>
            /// Treats a numeric name as an index into the firmware's variable list. Reserved
            /// entries "Fix0", "System" and "NotUsed" return null so callers drop them. Without
            /// firmware, with a non-numeric or negative name, or with an index beyond the list, the
            /// name is returned unchanged.
            /// </summary>
            public override string MapMoldDataName(string name)
            {
                if (Firmware == null) return base.MapMoldDataName(name);
                int moldIndex;
                if (!int.TryParse(name, out moldIndex) || moldIndex < 0) return base.MapMoldDataName(name);
                IList<string> fwMap;
                if (!MappingTable.TryGetValue(Firmware, out fwMap)) return base.MapMoldDataName(name);
                if (moldIndex >= fwMap.Count) return base.MapMoldDataName(name);
                string variable = fwMap[moldIndex];
                if (variable.Equals("Fix0", StringComparison.InvariantCultureIgnoreCase)) return null;
                if (variable.Equals("System", StringComparison.InvariantCultureIgnoreCase)) return null;
                if (variable.Equals("NotUsed", StringComparison.InvariantCultureIgnoreCase)) return null;
                return variable;
            }

            /// <summary>
            /// The raw value comes back unchanged when no firmware is known, the name is blank, or
            /// the firmware has no entry for the name.
            /// </summary>
            public override double MapMoldDataValue(string name, uint nVal)
            {
                if (Firmware == null || string.IsNullOrWhiteSpace(name)) return base.MapMoldDataValue(name, nVal);
                IDictionary<string, ushort> fwDecimalPlaces;
                if (!DecimalPlaces.TryGetValue(Firmware, out fwDecimalPlaces)) return base.MapMoldDataValue(name, nVal);
                ushort decimalPlaces;
                if (!fwDecimalPlaces.TryGetValue(name, out decimalPlaces)) return base.MapMoldDataValue(name, nVal);
                return (double)nVal / decimalPlaces;
            }
        }

        #endregion Controller Type Variant 01 - CBmold

        #region Controller Type Variant 02 - M3K SPS3300

        /// <summary>
        /// The R3K family: SPS3300, CBmold_300 and CBmold_800. It uses UTF-16 text of width 2,
        /// float values, a status request after JOIN, and one of two mold stream layouts chosen by
        /// the first byte.
        /// </summary>
        private class R3K : ControllerTypeBase
        {
            public static bool IsValidFor(CONTROLLERTYPE type)
            {
                switch (type)
                {
                    case CONTROLLERTYPE.SPS3300:
                    case CONTROLLERTYPE.CBmold_300:
                    case CONTROLLERTYPE.CBmold_800:
                        return true;
                }
                return false;
            }

            public override bool IsValidType(CONTROLLERTYPE type)
            {
                return IsValidFor(type);
            }

            public override CONTROLLERTYPE CanonicalType
            {
                get { return CONTROLLERTYPE.SPS3300; }
            }
            /// <summary>
            /// Names and lists exchanged with this family are UTF-16, so character counts are
            /// doubled to byte counts.
            /// </summary>
            public override Encoding TextEncoding
            {
                get { return Encoding.Unicode; }
            }
            public override UInt32 TextCharacterWidth
            {
                get { return 2; }
            }
            /// <summary>
            /// The only shown type that receives STATUS_REQ right after JOIN.
            /// </summary>
            public override bool NeedStatusRequestAfterJoin
            {
                get { return true; }
            }

            public R3K(CONTROLLERTYPE type)
                : base(type) { }

            //Override core method.
            public override IDictionary<string, double> ReadMoldStream(byte[] moldArray, int offset)
            {
                // No bytes after the name give an empty result.
                if (moldArray.Length <= offset) return new Dictionary<string, double>();
                // A zero first byte selects the 8-byte item layout with number-coded names and
                // float values. Any other first byte selects the 40-byte layout with 32-byte ASCII
                // names.
                if (moldArray[offset] == 0)
                    return ReadMoldStreamInternal(moldArray, offset, default(bool?), true);
                else
                    return ReadMoldStreamR3K(moldArray, offset);
            }

            /// <summary>
            /// Writes number-coded keys with float values, so a stored 300 goes out as 300.0f, in
            /// the layout the zero-first-byte reader accepts.
            /// </summary>
            public override byte[] WriteMoldStream(ushort[] moldParameters)
            {
                return WriteMoldStreamInternal(moldParameters, default(bool?), true);
            }

            //M3K Controller
            private IDictionary<string, double> ReadMoldStreamR3K(byte[] moldArray, int offset, bool enforceNumericNames = false)
            {
                // Each item is a 32-byte ASCII name and an 8-byte value slot. Only the first four
                // bytes of the slot are read, as a float.
                IDictionary<string, double> data = new Dictionary<string, double>();

                int variableLength = 32, itemLength = variableLength + sizeof(double);
                byte[] valueArray = new byte[sizeof(UInt32)];
                while (offset < moldArray.Length)
                {
                    string moldVarName = Encoding.ASCII.GetString(moldArray, offset, variableLength).TrimEnd('\0');
                    float moldVarValue;
                    UInt32 moldVarId;
                    // With the default argument every name is accepted. With enforceNumericNames
                    // set, non-numeric names are skipped.
                    if (!enforceNumericNames || UInt32.TryParse(moldVarName, out moldVarId))
                    {
                        Array.Copy(moldArray, offset + variableLength, valueArray, 0, valueArray.Length);
                        moldVarValue = valueArray.GetFloatValueFromByteArray();
                        data[moldVarName] = moldVarValue;
                    }

                    offset += itemLength;
                }
                return data;
            }

            protected byte[] WriteMoldStreamR3K(ushort[] moldParameters)
            {
                int index = 0, offset = 0;
                int arrayLen = moldParameters.Length;
                int variableLength = 32, itemLength = variableLength + sizeof(double);
                byte[] buff = new byte[arrayLen * itemLength];

                foreach (var mold in moldParameters)
                {
                    byte[] key = Encoding.ASCII.GetBytes(index.ToString());
                    Array.Copy(key, 0, buff, offset, Math.Min(key.Length, variableLength));
                    Array.Copy(Convert.ToSingle(mold).GetByteArrayFromValue(), 0, buff, offset + variableLength, 4);
                    ++index;
                    offset += itemLength;
                }
                return buff;
            }
        }

        #endregion Controller Type Variant 02 - M3K SPS3300

        #region Controller Type Variant 03 - CDC Windows 2000

        /// <summary>
        /// The CDC family: CDC2KWin and CDC3000. It uses UTF-8 text, hex mold names, sparse mold
        /// storage, a 5-tick alive limit and unchecked cycle counts.
        /// </summary>
        private class CDC : ControllerTypeBase
        {
            public static bool IsValidFor(CONTROLLERTYPE type)
            {
                switch (type)
                {
                    case CONTROLLERTYPE.CDC2KWin:
                    case CONTROLLERTYPE.CDC3000:
                        return true;
                }
                return false;
            }

            public override bool IsValidType(CONTROLLERTYPE type)
            {
                return IsValidFor(type);
            }

            public override CONTROLLERTYPE CanonicalType
            {
                get { return CONTROLLERTYPE.CDC2KWin; }
            }
            /// <summary>
            /// The tightest alive interval of the shown types: JOIN lowers the send interval to 5
            /// ticks when the configuration is higher.
            /// </summary>
            public override int MaximumAliveInterval
            {
                get { return 5; }
            }
            /// <summary>
            /// Molds from this family are stored and sent as key-to-value maps.
            /// </summary>
            public override bool DisjointedMoldData
            {
                get { return true; }
            }
            /// <summary>
            /// Names are parsed and written as four hex digits, so "00FF" is parameter 255.
            /// </summary>
            public override bool HexMoldVariables
            {
                get { return true; }
            }
            public override Encoding TextEncoding
            {
                get { return Encoding.UTF8; }
            }
            public override UInt32 TextCharacterWidth
            {
                get { return 1; }
            }
            /// <summary>
            /// Cycle data from this family may announce a different count than it sends. Only the
            /// pairs present are read.
            /// </summary>
            public override bool CheckCycleDataNumber { get { return false; } }

            /// <summary>
            /// Routes sparse molds to the shared dictionary writer, which uses the X4 hex keys.
            /// </summary>
            public override byte[] WriteMoldStream(IReadOnlyDictionary<ushort, ushort> moldParameters)
            {
                return WriteMoldStreamInternal(moldParameters);
            }
            /// <summary>
            /// Dense arrays are refused, since HandleMoldReq always takes the sparse path for this
            /// type.
            /// </summary>
            public override byte[] WriteMoldStream(ushort[] moldParameters)
            {
                throw new NotSupportedException();
            }

            public CDC(CONTROLLERTYPE type)
                : base(type) { }
        }

        #endregion Controller Type Variant 03 - CDC XP/BS
    }
    #endregion Controller Type Variants
}
