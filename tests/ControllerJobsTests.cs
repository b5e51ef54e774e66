/*
 * Drives the running server through ControllerClient over TCP, one controller job per test. Where
 * the result should reach terminals, a TerminalClient is joined as well. Each test then checks the
 * replies, the stored records through DataStore and the cached fields through ICacheService.
 * Storing and caching can finish after the reply, so those checks poll with Eventually. Each test
 * uses its own serial so tests sharing the one server never touch each other's controllers.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using iChen.OpenProtocol;
using iChen.Persistence.Server;
using Unity;
using welveTo.Services;
using Xunit;

namespace welveTo.Tests
{
    /// <summary>Every controller job, played over TCP against the real server (serials 10000-10999).</summary>
    [Collection("server")]
    public class ControllerJobsTests
    {
        const byte SPS3300 = (byte)CONTROLLERTYPE.SPS3300;
        readonly ICacheService cache;

        public ControllerJobsTests(ServerFixture server) => cache = server.Container.Resolve<ICacheService>();

        /// <summary>
        /// Polls every 50 ms until the check holds and throws once the time has passed; the check
        /// always runs at least once.
        /// </summary>
        static void Eventually(Func<bool> ok, int timeoutMs = 5000)
        {
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!ok())
            {
                if (DateTime.Now > until) throw new TimeoutException("The condition was not met in time.");
                Thread.Sleep(50);
            }
        }

        static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);
        /// <summary>
        /// Packs up to four ASCII characters into one argument, NUL-padded: "54" becomes '5', '4',
        /// 0, 0.
        /// </summary>
        static uint Word(string s) => BitConverter.ToUInt32(Ascii(s.PadRight(4, '\0')), 0);

        /// <summary>A CDC mold stream: name, then [4 hex ASCII key][i32 value] records.</summary>
        static byte[] MoldBody(string name, params (string key, int value)[] records) =>
            Ascii(name).Concat(records.SelectMany(r => Ascii(r.key).Concat(BitConverter.GetBytes(r.value)))).ToArray();

        [Fact]
        public void Join_StoresCachesListsController_AndAsksForStatusAndMoldSummary()
        {
            using (var c = new ControllerClient())
            {
                c.Join(10001, "MODEL-A");
                // The first join's reply is expected with Arg1 1, together with a mold summary
                // request in either order.
                Assert.Equal(1u, c.ExpectAll(MSGCOMMAND_S2C.JOIN_REPLY, MSGCOMMAND_S2C.MOLD_SUMMARY_INFO_REQ)[0].Arg(1));
                Eventually(() => DataStore.GetControllerAsync(10001).Result?.Model == "MODEL-A");
                Assert.Equal("default", DataStore.GetControllerAsync(10001).Result.OrgId);

                // Joining again under the same serial is expected to update the stored and cached
                // model rather than fail.
                c.Join(10001, "MODEL-B");
                c.Expect(MSGCOMMAND_S2C.JOIN_REPLY);
                Eventually(() => DataStore.GetControllerAsync(10001).Result.Model == "MODEL-B");
                // The version comes from the Join helper's packed Arg2.
                Eventually(() => cache.GetFieldString(10001, "Model").Result == "MODEL-B" && cache.GetFieldString(10001, "OrgId").Result == "default"
                    && cache.GetFieldString(10001, "Version").Result == "1.2.3");
                Assert.Contains(iChen.Persistence.Web.Host.CurrentStatus.Controllers.Values, v => v.Contains("(10001) [MODEL-B]"));
            }
            using (var sps = new ControllerClient(SPS3300))
            {
                sps.Join(10002);
                // Unlike the CDC join above, an SPS3300 join is also expected to bring a status
                // request.
                sps.ExpectAll(MSGCOMMAND_S2C.JOIN_REPLY, MSGCOMMAND_S2C.STATUS_REQ, MSGCOMMAND_S2C.MOLD_SUMMARY_INFO_REQ);
            }
            using (var ai = new ControllerClient((byte)CONTROLLERTYPE.Ai_01))
            {
                // The Ai family loads its mapping tables from the embedded resource on first use.
                ai.Join(10003);
                ai.Expect(MSGCOMMAND_S2C.JOIN_REPLY);
            }
        }

        [Fact]
        public void Alive_BothWays_SilentControllerTimesOutAndIsReportedOffline()
        {
            // The timer sends ALIVE at once and then every 2 seconds, keeping this controller's
            // watchdog fed while the other controller stays quiet.
            using (var kept = ControllerClient.Joined(10011))
            using (var keeper = new Timer(_ => kept.Send(MSGCOMMAND_C2S.ALIVE), null, 0, 2000))
            {
                Thread.Sleep(2000); // the kept controller's watchdog would run out first
                using (var silent = ControllerClient.Joined(10012))
                {
                    // The server's own ALIVE may take up to 12 seconds to come.
                    kept.Expect(MSGCOMMAND_S2C.ALIVE, 12000);
                    // Joined only now: the WebSocket stand-in drops a client that reads nothing for some seconds.
                    using (var t = TerminalClient.Joined())
                        t.Expect<ControllerStatusMessage>(m => m.ControllerId == 10012 && m.IsDisconnected, 30000);
                    Eventually(() => silent.Closed);
                    Assert.False(kept.Closed);
                }
            }
        }

        [Fact]
        public void StatusReply_SyncsTimeClearsUserSendsCountableFlag_AndFullStatusToTerminals()
        {
            using (var t = TerminalClient.Joined())
            using (var c = ControllerClient.Joined(10020))
            {
                // Arg1 is the op mode and Arg2 the job mode; the body is the mold id.
                c.Send(MSGCOMMAND_C2S.STATUS_REPLY, Ascii("MOLD-S"), (uint)OPMODE.AUTO, (uint)JOBMODE.ID01);
                // A status reply should bring a time sync, a password-level reply and a
                // countable-flag change. ExpectAll accepts them in any order but returns them in
                // this order.
                var replies = c.ExpectAll(MSGCOMMAND_S2C.TIMESYNC, MSGCOMMAND_S2C.PWDLEVEL_REPLY, MSGCOMMAND_S2C.COUNTABLEFLAG_CHANGE);
                // Level 0 clears the logged-in user.
                Assert.Equal(0u, replies[1].Arg(1));
                var flag = replies[2];
                Assert.Equal((uint)JOBMODE.ID01, flag.Arg(1));
                // Arg1 echoes the job mode, and Arg2 is expected to be 1 for ID01.
                Assert.Equal(1u, flag.Arg(2));
                var status = t.Expect<ControllerStatusMessage>(m => m.ControllerId == 10020 && m.Controller != null).Controller;
                Assert.Equal(OpModes.Auto, status.OpMode);
                Assert.Equal(JobModes.ID01, status.JobMode);
                Assert.Equal("MOLD-S", status.MoldId);
                Eventually(() => cache.GetFieldInt(10020, "OP_Opmode").Result == (int)OpModes.Auto);
            }
        }

        [Fact]
        public void CycleDataAlarmAndAudit_ReachTerminalsAndCache()
        {
            using (var t = TerminalClient.Joined())
            using (var c = ControllerClient.Joined(10030))
            {
                // Keys are NUL-separated, then '@', then the values in the same order; Arg1 is 2,
                // matching the two pairs.
                c.Send(MSGCOMMAND_C2S.CYCLE_DATA, Ascii("Z_QDGODCNT\0Z_QDCYCTIM@42\012.5\0"), 2);
                var cycle = t.Expect<CycleDataMessage>(m => m.ControllerId == 10030);
                Assert.Equal(42, cycle.Data["Z_QDGODCNT"]);
                Assert.Equal(12.5, cycle.Data["Z_QDCYCTIM"]);
                Eventually(() => cache.GetFieldDictionary(10030, "LastCycleData").Result?.Count == 2);
                // Arg1 3 here disagrees with the two pairs, yet the terminal is still expected to
                // get the data.
                c.Send(MSGCOMMAND_C2S.CYCLE_DATA, Ascii("Z_QDGODCNT\0Z_QDCYCTIM@43\012.5\0"), 3);      // CDC's count is not checked
                Assert.Equal(43, t.Expect<CycleDataMessage>(m => m.ControllerId == 10030).Data["Z_QDGODCNT"]);

                // Arg1 1 is expected to show as a raised alarm (Value true).
                c.Send(MSGCOMMAND_C2S.ALARMRAISED, Ascii("AL01\0"), 1);
                var alarm = t.Expect<ControllerStatusMessage>(m => m.ControllerId == 10030 && m.Alarm.Key != null).Alarm;
                Assert.Equal("AL01", alarm.Key);
                Assert.True(alarm.Value);

                // Arg1 7 is the new value of setting "0010", which should also land in the cached
                // Settings dictionary.
                c.Send(MSGCOMMAND_C2S.AUDIT_TRAIL, Ascii("0010\0"), 7, 3);
                var audit = t.Expect<ControllerStatusMessage>(m => m.ControllerId == 10030 && m.Audit.Key != null).Audit;
                Assert.Equal("0010", audit.Key);
                Assert.Equal(7, audit.Value);
                Eventually(() => cache.GetFieldDictionaryItem(10030, "Settings", "0010").Result == 7);
            }
        }

        [Fact]
        public void ModeLanguageAndShutdown_AreAppliedAndReported()
        {
            using (var t = TerminalClient.Joined())
            using (var c = ControllerClient.Joined(10040))
            {
                // Arg1 is the new op mode; the terminal and the cache should both show Manual.
                c.Send(MSGCOMMAND_C2S.OPMODE_CHANGE, null, (uint)OPMODE.MANUAL, (uint)OPMODE.UNKNOWN);
                Assert.Equal(OpModes.Manual, t.Expect<ControllerStatusMessage>(m => m.ControllerId == 10040 && m.OpMode != null).OpMode);
                Eventually(() => cache.GetFieldInt(10040, "OP_Opmode").Result == (int)OpModes.Manual);

                c.Send(MSGCOMMAND_C2S.JOBMODE_CHANGE, null, (uint)JOBMODE.ID11, (uint)JOBMODE.ID01);
                // A job mode change should also bring a countable-flag change for the new mode.
                var flag = c.Expect(MSGCOMMAND_S2C.COUNTABLEFLAG_CHANGE);
                Assert.Equal((uint)JOBMODE.ID11, flag.Arg(1));
                Assert.Equal(1u, flag.Arg(2));
                Assert.Equal(JobModes.ID11, t.Expect<ControllerStatusMessage>(m => m.ControllerId == 10040 && m.JobMode != null).JobMode);

                c.Send(MSGCOMMAND_C2S.LANGUAGE_UPDATE, null, (uint)LANGUAGE.B5, (uint)LANGUAGE.UNKNOWN);
                Eventually(() => cache.GetFieldInt(10040, "Language").Result == (int)LANGUAGE.B5);

                // Shutdown is expected to report the controller disconnected and to cache its op
                // mode as Offline.
                c.Send(MSGCOMMAND_C2S.SHUTDOWN, null, 1);
                Assert.True(t.Expect<ControllerStatusMessage>(m => m.ControllerId == 10040 && m.IsDisconnected).IsDisconnected);
                Eventually(() => cache.GetFieldInt(10040, "OP_Opmode").Result == (int)OpModes.Offline);
            }
        }

        [Fact]
        public void PasswordLevel_SystemUserIsAnswered_UnknownGoesToTerminals()
        {
            using (var t = TerminalClient.Joined())
            using (var c = ControllerClient.Joined(10050))
            {
                // "8888" is the seeded Admin password with level 10, so the server answers the
                // controller itself.
                c.Send(MSGCOMMAND_C2S.PWDLEVEL_REQ, null, Word("8888"));
                var reply = c.Expect(MSGCOMMAND_S2C.PWDLEVEL_REPLY);
                Assert.Equal(10u, reply.Arg(1));
                Assert.Equal("Admin", reply.Text);
                // The operator id sent back in Arg3 must match what the terminal is told.
                Assert.Equal(reply.Arg(3), t.Expect<ControllerStatusMessage>(m => m.ControllerId == 10050 && m.OperatorId != null).OperatorId.Value);

                // A password split over two arguments, "9876" and "54", is not a known one. It is
                // expected to be forwarded whole as "987654" for a terminal to resolve.
                c.Send(MSGCOMMAND_C2S.PWDLEVEL_REQ, null, Word("9876"), Word("54"));
                Assert.Equal("987654", t.Expect<LoginOperatorMessage>(m => m.ControllerId == 10050).Password);
            }
        }

        [Fact]
        public void MoldData_IsStored_Listed_AndSentBack()
        {
            using (var c = ControllerClient.Joined(10060))
            {
                // Arg1 6 travels with the mold and is expected back unchanged when the mold is
                // sent out again.
                c.Send(MSGCOMMAND_C2S.MOLDDATA, MoldBody("MOLD-X", ("0001", 11), ("0002", 22)), 6);
                c.Expect(MSGCOMMAND_S2C.MOLDDATA_REPLY);
                c.Send(MSGCOMMAND_C2S.MOLDDATA, MoldBody("OTHER", ("0001", 1)), 5);
                c.Expect(MSGCOMMAND_S2C.MOLDDATA_REPLY);
                // Waits for the later mold to be stored before listing.
                Eventually(() => DataStore.GetMoldByControllerAndNameAsync(10060, "OTHER").Result != null);

                c.Send(MSGCOMMAND_C2S.MOLDDATALIST_REQ);
                Assert.Equal(2u, c.Expect(MSGCOMMAND_S2C.MOLDDATALIST_REPLY).Arg(1));
                // With a keyword body, only names containing "MOLD" count, so OTHER drops out.
                c.Send(MSGCOMMAND_C2S.MOLDDATALIST_REQ, Ascii("MOLD"));
                var list = c.Expect(MSGCOMMAND_S2C.MOLDDATALIST_REPLY);
                Assert.Equal(1u, list.Arg(1));
                // Each record starts with the mold id, then '@' and the name.
                var record = list.Text.Split('@');
                Assert.Equal("MOLD-X", record[1]);

                c.Send(MSGCOMMAND_C2S.MOLD_REQ, null, uint.Parse(record[0]));
                var mold = c.Expect(MSGCOMMAND_S2C.MOLDDATA);
                Assert.Equal(6u, mold.Arg(1));
                // The stored mold comes back byte for byte as it was sent.
                Assert.Equal(MoldBody("MOLD-X", ("0001", 11), ("0002", 22)), mold.Body);
            }
        }

        [Fact]
        public void MoldSummaryReply_IsCached_AndSentToTheAskingTerminal()
        {
            using (var t = TerminalClient.Joined())
            using (var c = ControllerClient.Joined(10070))
            {
                // The terminal's request makes the server ask the controller for a mold summary.
                t.Send(new RequestMoldDataMessage(10070, t.NextSequence));
                ControllerClient.Frame req;
                // A mold summary request with Arg2 0 is the one sent after JOIN; the request made
                // for the terminal is taken to carry a nonzero Arg2.
                do req = c.Expect(MSGCOMMAND_S2C.MOLD_SUMMARY_INFO_REQ); while (req.Arg(2) == 0); // skip the one after JOIN

                // Arg2 and Arg3 echo the request's first two arguments so the reply can be routed
                // back to the asking terminal.
                c.Send(MSGCOMMAND_C2S.MOLD_SUMMARY_INFO_REPLY, MoldBody("MOLD-Y", ("0001", 5), ("0002", 0)), 6, req.Arg(1), req.Arg(2));
                var data = t.Expect<MoldDataMessage>(m => m.ControllerId == 10070);
                Assert.Equal("MOLD-Y", data.MoldId);
                Assert.Equal(5, data.Data["0001"]);
                // The terminal gets only the nonzero setting, while the cache keeps both.
                Assert.False(data.Data.ContainsKey("0002"));
                Eventually(() => cache.GetFieldDictionary(10070, "Settings").Result?.Count == 2);
            }
        }

        [Fact]
        public void JobModeList_HasTheFifteenNamesOfTheFile()
        {
            using (var c = ControllerClient.Joined(10080))
            {
                c.Send(MSGCOMMAND_C2S.JOBMODE_LIST_REQ, null, (uint)LANGUAGE.EN);
                var reply = c.Expect(MSGCOMMAND_S2C.JOBMODE_LIST_REPLY);
                // Arg1 is the count, and the body holds the names separated by '@'.
                Assert.Equal(15u, reply.Arg(1));
                var names = reply.Text.Split('@');
                Assert.Equal(15, names.Length);
                Assert.Equal("*Production", names[0]);
                Assert.Equal("*Sample", names[10]);
                Assert.Equal("Job 15", names[14]);
            }
        }

        [Fact]
        public void JobCards_AreAskedOfTerminals_ThenServedAndSelected()
        {
            using (var t = TerminalClient.Joined())
            using (var c = ControllerClient.Joined(10090))
            {
                // The mold is stored first so the job card handed out below names a mold this
                // controller has.
                c.Send(MSGCOMMAND_C2S.MOLDDATA, MoldBody("MOLD-J", ("0001", 1)), 6);
                c.Expect(MSGCOMMAND_S2C.MOLDDATA_REPLY);
                c.Send(MSGCOMMAND_C2S.JOBCARD_LIST_REQ);
                // The controller's list request goes to the terminals, which answer with the
                // cards.
                t.Expect<RequestJobCardsListMessage>(m => m.ControllerId == 10090);

                var cards = new[] { new System.Collections.Generic.KeyValuePair<string, JobCard>("JC-1", new JobCard("JC-1", "MOLD-J", 5, 10)) };
                t.Send(new JobCardsListMessage(10090, cards, t.NextSequence));
                var list = c.Expect(MSGCOMMAND_S2C.JOBCARD_LIST_REPLY);
                // Arg1 echoes the serial and Arg2 is the card count.
                Assert.Equal(10090u, list.Arg(1));
                Assert.Equal(1u, list.Arg(2));
                var fields = list.Text.TrimEnd('\0').Split('@');
                // The first field is a numeric card id given by the server; the rest are the
                // card's name, its mold and the values passed to JobCard.
                Assert.Equal(new[] { "JC-1", "MOLD-J", "JC-1", "5", "10" }, fields.Skip(1));
                var cardId = uint.Parse(fields[0]);

                // The numeric id from the list selects the card in later requests.
                c.Send(MSGCOMMAND_C2S.JOBCARD_REQ, null, cardId);
                var card = c.Expect(MSGCOMMAND_S2C.JOBCARD_REPLY);
                Assert.Equal(cardId, card.Arg(1));
                Assert.Equal(1u, card.Arg(2));
                Assert.Equal("MOLD-J", card.Text.Split('@')[1]);

                // Selecting the card is expected to report its name and mold to terminals and to
                // cache the job card id.
                c.Send(MSGCOMMAND_C2S.JOBCARD_CHANGE, null, cardId);
                var change = t.Expect<ControllerStatusMessage>(m => m.ControllerId == 10090 && m.JobCardId != null);
                Assert.Equal("JC-1", change.JobCardId);
                Assert.Equal("MOLD-J", change.MoldId);
                Eventually(() => cache.GetFieldString(10090, "JobCardId").Result == "JC-1");
            }
        }

        [Fact]
        public void ActionChange_ReachesTerminalsThatAskedForActions()
        {
            using (var t = TerminalClient.Joined())
            using (var c = ControllerClient.Joined(10100))
            {
                c.Send(MSGCOMMAND_C2S.ACTION_CHANGE, null, 5);
                // Action 5 from the controller is expected to reach the terminal as action id
                // 3005.
                Assert.Equal(3005u, t.Expect<ControllerActionMessage>(m => m.ControllerId == 10100).ActionId);
            }
        }

        [Fact]
        public void FramesBeforeJoin_WithWrongSession_OrBadCrc_AreDropped()
        {
            using (var t = TerminalClient.Joined())
            using (var c = new ControllerClient())
            {
                // Session 0 before any join: this alarm should be dropped.
                c.Send(MSGCOMMAND_C2S.ALARMRAISED, Ascii("PREJOIN\0"), 1, session: 0);
                Thread.Sleep(300); // several In threads: let it be handled before the JOIN
                c.Join(10110);
                c.Expect(MSGCOMMAND_S2C.JOIN_REPLY);
                c.Send(MSGCOMMAND_C2S.ALARMRAISED, Ascii("BADCRC\0"), 1, badCrc: true);
                c.Send(MSGCOMMAND_C2S.ALARMRAISED, Ascii("GOOD\0"), 1);
                var keys = new[] { "PREJOIN", "BADCRC", "GOOD" };
                // Had PREJOIN or BADCRC got through first, this first match would be one of them
                // and the assert would fail.
                Assert.Equal("GOOD", t.Expect<ControllerStatusMessage>(m => keys.Contains(m.Alarm.Key)).Alarm.Key);
                // After GOOD, nothing more with those keys may follow.
                Assert.True(t.Silent<ControllerStatusMessage>(m => keys.Contains(m.Alarm.Key), 500));

                // The wrong session should make the server drop this request; if it were answered,
                // the reply would carry level 10, not 0.
                c.Send(MSGCOMMAND_C2S.PWDLEVEL_REQ, null, Word("8888"), session: c.SessionId + 1);
                c.Send(MSGCOMMAND_C2S.PWDLEVEL_REQ);
                // The second request has no password, so level 0 is the expected answer.
                Assert.Equal(0u, c.Expect(MSGCOMMAND_S2C.PWDLEVEL_REPLY).Arg(1));
                Assert.True(c.Silent(MSGCOMMAND_S2C.PWDLEVEL_REPLY, 500));
            }
        }
    }
}
