/*
 * Simulates a machine controller with no socket by building the messages a controller would send
 * and passing them to the base Controller's handlers. The constructor sets the identity and mode
 * fields and seeds m_LastCycleData. Each ServerTimerTick decrements six countdowns. When one runs
 * out, the matching Mock method builds a ControllerSocketRecvMsgEventArgs with a fresh header from
 * msgHeaderFactory, fills Arg1, Arg2 and Data, calls the matching Handle method and reloads the
 * countdown, mostly with a random interval. A mold summary request is answered the same way, with
 * 400 made-up records passed straight to HandleMoldSummaryInfoReply.
 */
using Utils;
using iChen.OpenProtocol;
using Unity;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using SimpleEventBroker;
using System.Linq;
using welveTo.Services;
using iChen.Persistence.Cloud;
using iChen.Analytics;

namespace welveTo
{
    public class MockController : Controller
    {
       public MockController(ILogger log, IConfig config, ICore core, [Dependency("New")] Func<MsgHeader> msgHeaderFactory, string ip, int port, IDataStoreService dataStoreService, IUserService userService, ICloudStoreService cloudStoreService, ICacheService cacheService) :
           base(log, config, core, msgHeaderFactory, ip, port, dataStoreService, userService, cloudStoreService, cacheService)
        {
            OpMode = OPMODE.MANUAL;
            JobMode = JOBMODE.ID01;
            SerialId = 12345;
            DisplayId = "Hello";
            Model = "JM128-Ai";
            Version = new Version(1, 0, 0);
            MoldName = "mold-123";
            LastConnectionTime = DateTime.Now;
            SessionId = 0u;

            Dictionary<string, double> init = new Dictionary<string, double>() {
                { "Z_QDGODCNT", 1 },
                { "Z_QDCYCTIM", 12 },
                { "Z_QDINJTIM", 3 },
                { "Z_QDPLSTIM", 4 },
                { "Z_QDINJENDPOS", 30 },
                { "Z_QDPLSENDPOS", 20 },
                { "Z_QDFLAG", 1 },
                { "Z_QDPRDCNT", 65500 },
                { "Z_QDCOLTIM", 12 },
                { "Z_QDMLDOPNTIM", 2 },
                { "Z_QDMLDCLSTIM", 1 },
                { "Z_QDVPPOS", 12 },
                { "Z_QDMLDOPNENDPOS", 130 },
                { "Z_QDMAXINJSPD", 213 },
                { "Z_QDMAXPLSRPM", 551 },
                { "Z_QDNOZTEMP", 256 },
                { "Z_QDTEMPZ01", 251 },
                { "Z_QDTEMPZ02", 252 },
                { "Z_QDTEMPZ03", 253 },
                { "Z_QDTEMPZ04", 254 },
                { "Z_QDTEMPZ05", 255 },
                { "Z_QDTEMPZ06", 256 },
                { "Z_QDBCKPRS", 54 },
                { "Z_QDHLDTIM", 2 },
            };
            // The pairs are added through the ICollection<KeyValuePair<string, double>> Add
            // method. MockCycleData later sends m_LastCycleData.Count as Arg1.
            foreach (var i in init)
                ((ICollection<KeyValuePair<string, double>>)m_LastCycleData).Add(i);

            // The upper bound of Random.Next is exclusive, so the starting count is 1 to 887. rand
            // is already set here because field initializers run before the constructor body.
            currentProdCount = rand.Next(1, 888);
        }

        /// <summary>
        /// Ticks left until each mock event. Counting from the first tick received, the first
        /// events come on tick 3 (action), 8 (audit), 10 (alarm), 15 (cycle data), 20 (op mode) and
        /// 22 (job mode).
        /// </summary>
        int CDCount = 15;
        int ALCount = 10;
        int AUCount = 8;
        int OPCount = 20;
        int JBCount = 22;
        int ACCount = 3;

        /// <summary>
        /// Reported as CY01. MockCycleData increments it after each report and sets it back to 1
        /// once it passes MaxProdCount (65500).
        /// </summary>
        int currentProdCount = 1;
        int MaxProdCount = 65500;
        /// <summary>
        /// alarmValue alternates between 1 (raised) and 0 (cleared), starting with a raise.
        /// alarmVar keeps the alarm name between the two calls, so each clear names the alarm that
        /// was raised.
        /// </summary>
        int alarmValue = 0;
        string alarmVar = "";
        /// <summary>
        /// Keys 1 to 10; MockAlarm draws rand.Next(1, 11), which yields each of them.
        /// </summary>
        Dictionary<int, string> AlarmMap = new Dictionary<int, string>() {
            { 1, "AL01"},            { 2, "AL02"},            { 3, "AL03"},            { 4, "AL04"},            { 5, "AL05"},            { 6, "AL06"},            { 7, "AL07"},            { 8, "AL08"},            { 9, "AL09"},            { 10, "AL10"},
        };
        /// <summary>
        /// These starting values are never sent, because MockCycleData rewrites every entry before
        /// it builds the payload.
        /// </summary>
        Dictionary<string, int> CycleDataMap = new Dictionary<string, int>() {
            { "CY01", 1},            { "CY02", 1},            { "CY03", 1},            { "CY04", 1},            { "CY05", 1},            { "CY06", 1},            { "CY07", 1},            { "CY08", 1},            { "CY09", 1},            { "CY10", 1},
            { "CY11", 1},            { "CY12", 1},            { "CY13", 1},            { "CY14", 1},            { "CY15", 1},            { "CY16", 1},            { "CY17", 1},            { "CY18", 1},            { "CY19", 1},            { "CY20", 1},
            { "CY21", 1},            { "CY22", 1},            { "CY23", 1},            { "CY24", 1},
        };

        /// <summary>
        /// The seed is the tick count modulo 65535, so it lies between 0 and 65534.
        /// </summary>
        Random rand = new Random((int)(DateTime.Now.Ticks % UInt16.MaxValue));

        public void ChangeSerialId(uint serialId) => SerialId = serialId;

        public void ChangeDisplayId(string displayId) => DisplayId = displayId;

        [SubscribesTo("ServerTimerTick")]
        public void MockActionEvent(object sender, ServerTimerEventArgs e)
        {
            CDCount--;
            ALCount--;
            AUCount--;
            OPCount--;
            JBCount--;
            ACCount--;

            // A countdown fires on the tick it drops below 1. Cycle data reloads to a fixed 15
            // ticks. Alarm and audit reload to 2 to 29 ticks, op mode and job mode to 5 to 59, and
            // action to 3 or 4.
            if (CDCount < 1)
            {
                MockCycleData();
                CDCount = 15;
            }
            if (ALCount < 1)
            {
                MockAlarm();
                ALCount = rand.Next(2, 30);
            }
            if (AUCount < 1)
            {
                MockAudit();
                AUCount = rand.Next(2, 30);
            }
            if (OPCount < 1)
            {
                MockOpMode();
                OPCount = rand.Next(5, 60);
            }
            if (JBCount < 1)
            {
                MockJBMode();
                JBCount = rand.Next(5, 60);
            }
            if (ACCount < 1)
            {
                MockACTION();
                ACCount = rand.Next(3, 5);
            }
        }

        private void MockCycleData()
        {
            var data = new ControllerSocketRecvMsgEventArgs().With(x =>
            {
                x.Header = msgHeaderFactory();
                x.Header.Arg1 = Util.GetByteArrayFromValue(m_LastCycleData.Count);

                // The loop iterates a copy of the keys because it writes each value back into
                // CycleDataMap.
                var datakeys = CycleDataMap.Keys.ToArray();

                foreach (var i in datakeys)
                {
                    if (i == "CY01")
                    {
                        CycleDataMap[i] = currentProdCount;
                    }
                    else if (i == "CY07")
                    {
                        // rand.Next(0, 1) always returns 0, so CY07 is always sent as 0.
                        CycleDataMap[i] = rand.Next(0, 1);
                    }
                    else if (i == "CY08")
                    {
                        CycleDataMap[i] = MaxProdCount;
                    }
                    else
                    {
                        // Every other item gets a value from 1 to 9998.
                        CycleDataMap[i] = rand.Next(1, 9999);
                    }
                }
                currentProdCount++;
                if (currentProdCount > MaxProdCount)
                {
                    currentProdCount = 1;
                }
                // Dictionary enumerates Keys and Values in the same order, so the nth name pairs
                // with the nth value. CY01 holds the count from before the increment above, so the
                // payload reads e.g. "CY01\0CY02\0...\0CY24@523\0...".
                var skeys = string.Join('\0'.ToString(), CycleDataMap.Keys.ToArray());
                var svalues = string.Join('\0'.ToString(), CycleDataMap.Values.ToArray());

                x.Data = Encoding.ASCII.GetBytes(skeys + '@' + svalues);
            });
            HandleCycleData(data);
        }

        private void SendLastCycleData()
        {
            var msg = new TerminalSendMsgEventArgs().With(x =>
            {
                x.Message = new CycleDataMessage(SerialId, null, null, 0, m_LastCycleData, DateTime.Now, MsgHeader.PRIORITY_NORMAL);
                x.IP = IP;
                x.Port = 0;
                x.Priority = MsgHeader.PRIORITY_NORMAL;
                x.ClientType = ClientType;
                x.ToInQueue = true;
                // Only subscribers whose reference is an IEventFilter with client type
                // TERMINAL get the message; everyone else is skipped.
                x.Filter = new Action<Subscriber, object, BaseEventArgs>((sub, s, args) =>
                {
                    if (sub.Reference is IEventFilter)
                    {
                        var evtFilter = (IEventFilter)sub.Reference;
                        if (evtFilter.ClientType == CLIENT_TYPE.TERMINAL)
                        {
                            sub.MethodDelegate(s, args);
                        }
                    }
                });
            });
            OnControllerSendMsgEvent(msg);
        }

        private void MockAlarm()
        {
            if (alarmValue == 1)
                alarmValue = 0;
            else
            {
                alarmValue = 1;
                alarmVar = AlarmMap[rand.Next(1, 11)];
            }

            var data = new ControllerSocketRecvMsgEventArgs().With(x =>
            {
                x.Header = msgHeaderFactory();
                // Arg1 carries the state (1 raised, 0 cleared) and Data carries the alarm name in
                // ASCII, e.g. "AL04".
                x.Header.Arg1 = Util.GetByteArrayFromValue(alarmValue);

                x.Data = Encoding.ASCII.GetBytes(alarmVar);
            });
            HandleAlarmRaised(data);
        }

        private void MockAudit()
        {
            var data = new ControllerSocketRecvMsgEventArgs().With(x =>
            {
                x.Header = msgHeaderFactory();
                // Both arguments are random values from 1 to 9998, and Data is the decimal text of
                // a random value from 1 to 399.
                x.Header.Arg1 = Util.GetByteArrayFromValue(rand.Next(1, 9999));
                x.Header.Arg2 = Util.GetByteArrayFromValue(rand.Next(1, 9999));
                x.Data = Encoding.ASCII.GetBytes(rand.Next(1, 400).ToString());
            });
            HandleAuditTrail(data);
        }

        private void MockOpMode()
        {
            // The old mode is captured before it is overwritten. Arg1 carries the new mode and
            // Arg2 the old one. rand.Next(1, 3) yields only mode values 1 and 2.
            var oldOpMode = OpMode;
            OpMode = (OPMODE)rand.Next(1, 3);
            var data = new ControllerSocketRecvMsgEventArgs().With(x =>
            {
                x.Header = msgHeaderFactory();
                x.Header.Arg1 = Util.GetByteArrayFromValue((int)OpMode);
                x.Header.Arg2 = Util.GetByteArrayFromValue((int)oldOpMode);
            });
            HandleOpModeChange(data);
        }

        private void MockJBMode()
        {
            var oldJOBMODE = JobMode;
            // Job mode values run from 0 to 13. As with op mode, the new value goes in Arg1 and
            // the previous value in Arg2.
            JobMode = (JOBMODE)rand.Next(0, 14);
            var data = new ControllerSocketRecvMsgEventArgs().With(x =>
            {
                x.Header = msgHeaderFactory();
                x.Header.Arg1 = Util.GetByteArrayFromValue((int)JobMode);
                x.Header.Arg2 = Util.GetByteArrayFromValue((int)oldJOBMODE);
            });

            HandleJobModeChange(data);
        }

        private void MockACTION()
        {
            // The action code runs from 1 to 64 and is sent in Arg1 with no data.
            var action = rand.Next(1, 65);

            var data = new ControllerSocketRecvMsgEventArgs().With(x =>
            {
                x.Header = msgHeaderFactory();
                x.Header.Arg1 = Util.GetByteArrayFromValue(action);
            });

            HandleActionChange(data);
        }

        /// <summary>
        /// Builds the reply here and passes it to HandleMoldSummaryInfoReply, then returns default,
        /// so the caller gets no send arguments from this override.
        /// </summary>
        protected override async Task<ControllerSendMsgEventArgs> HandleMoldSummaryInfoReq(ControllerSocketRecvMsgEventArgs arg)
        {
            var tIP = arg.IP;

            var genmoldname = "mockMoldData";
            int moldlen = genmoldname.Length;

            var data = new ControllerSocketRecvMsgEventArgs().With(x =>
            {
                x.Header = msgHeaderFactory();
                x.Header.Arg1 = Util.GetByteArrayFromValue(moldlen);//name length
                // Arg2 echoes the requester's IP, taken from arg.IP.
                x.Header.Arg2 = Util.GetByteArrayFromIPString(tIP);
                var offset = moldlen;

                var prodlen = 400;

                // The first moldlen bytes hold the mold name.
                var moldinfo = new byte[ prodlen * (0x04 + 0x04) + offset];
                Array.Copy(Encoding.ASCII.GetBytes(genmoldname), moldinfo, moldlen);

                for (int i = 0; i < prodlen; i++)
                {
                    var v = i.ToString("0000");
                    var p = rand.Next(0, 9999);

                    // The random value is 0 to 9998. Only the first four bytes of valueBytes are
                    // copied, so the array must hold at least four.
                    var valueBytes = Util.GetByteArrayFromValue(p);


                    // Record i starts at 12 + 8i. For example, i = 7 writes "0007" at bytes 68 to
                    // 71 and the value at 72 to 75. Four digits are enough because i stays below
                    // 400.
                    Array.Copy(Encoding.ASCII.GetBytes(v), 0, moldinfo, offset, 0x04);
                    offset += 0x04;
                    Array.Copy(valueBytes, 0, moldinfo, offset, 0x04);
                    offset += 0x04;

                }


                x.Data = moldinfo;
            });
            HandleMoldSummaryInfoReply(data);

            return default;
        }
    }
}
