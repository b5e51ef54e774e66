/*
 * Drives each terminal job end to end through the shared server. A WebSocket TerminalClient acts
 * as the terminal, and a TCP ControllerClient acts as the machine where one is needed. Tests check
 * both directions: terminal messages turned into controller frames, and controller frames turned
 * into terminal messages, including filtering by each terminal's join filters. Collect gathers one
 * controller's messages until a condition holds, and Kind labels status messages by the field they
 * carry so that pushes can be compared by kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using iChen.OpenProtocol;
using Xunit;

namespace welveTo.Tests
{
    /// <summary>Every terminal job, through the real server: a WebSocket terminal and, where needed, a TCP controller.</summary>
    [Collection("server")]
    public class TerminalJobsTests
    {
        readonly ServerFixture server;
        public TerminalJobsTests(ServerFixture server) { this.server = server; }

        /// <summary>Messages of this controller reaching the terminal, until done says so and then idle for quietMs.</summary>
        static List<Message> Collect(TerminalClient t, uint serial, Func<List<Message>, bool> done, int quietMs = 400)
        {
            var got = new List<Message>();
            var until = DateTime.Now.AddSeconds(5);
            while (DateTime.Now < until)
            {
                Message m;
                // While the condition is unmet, each wait lasts 500 ms; once it is met, a single
                // quiet wait of quietMs ends collection on timeout. The whole collection stops
                // after 5 seconds in any case.
                try { m = t.Expect<Message>(null, done(got) ? quietMs : 500); }
                catch (TimeoutException) { if (done(got)) break; continue; }
                // The boxed ControllerId must be a uint equal to serial; messages without that
                // property, or for another controller, are dropped.
                if (Equals(m.GetType().GetProperty("ControllerId")?.GetValue(m), serial)) got.Add(m);
            }
            return got;
        }

        /// <summary>
        /// Alarm is checked first, then Audit, then OpMode; any other status message is "Status",
        /// and every other message uses its TypeName.
        /// </summary>
        static string Kind(Message m) =>
            m is ControllerStatusMessage s ? (s.Alarm.Key != null ? "Alarm" : s.Audit.Key != null ? "Audit" : s.OpMode != null ? "OpMode" : "Status") : m.TypeName;

        static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

        [Fact]
        public void Join_GivesUserLevel_AndFiltersAreTheUsersAndTheRequested()
        {
            using (var admin = new TerminalClient())
            using (var downloads = new TerminalClient())
            using (var narrow = new TerminalClient())
            {
                var r = admin.Join("8888");
                // The admin password is expected to give result 101 and user level 10.
                Assert.Equal(101u, r.Result);
                Assert.Equal(10, r.Level);
                Assert.Equal(2, downloads.Join("2222").Level);          // preset lacks ControllersList
                // The level stays 10, but leaving ControllersList out of the requested filters is
                // enough to stop list replies.
                Assert.Equal(10, narrow.Join("8888", Filters.AllJobs & ~Filters.ControllersList).Level);
                foreach (var t in new[] { admin, downloads, narrow })
                    t.Send(new RequestControllersListMessage(t.NextSequence));
                admin.Expect<ControllersListMessage>();
                // Both terminals lacking ControllersList must get no list reply within 500 ms.
                Assert.True(downloads.Silent<ControllersListMessage>(timeoutMs: 500));
                Assert.True(narrow.Silent<ControllersListMessage>(timeoutMs: 500));
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task RequestControllersList_GivesConnectedAndStoredControllers()
        {
            // This controller is only stored and never connects, so the list must show it as
            // Offline.
            await iChen.Persistence.Server.DataStore.AddControllerAsync(20003, "default", "Stored", ControllerTypes.CDC2K, "1.0.0", "M", "127.0.0.1", true);
            using (var c = ControllerClient.Joined(20002))
            using (var t = TerminalClient.Joined())
            {
                // The status reply reports the modes AUTO and ID01, which then must appear in the
                // list.
                c.Send(MSGCOMMAND_C2S.STATUS_REPLY, null, (uint)OPMODE.AUTO, (uint)JOBMODE.ID01);
                c.Expect(MSGCOMMAND_S2C.COUNTABLEFLAG_CHANGE);      // sent once the modes are cached
                t.Send(new RequestControllersListMessage(t.NextSequence));
                var list = t.Expect<ControllersListMessage>().Data;
                Assert.Equal(OpModes.Auto, list.Single(x => x.ControllerId == 20002).OpMode);
                Assert.Equal(OpModes.Offline, list.Single(x => x.ControllerId == 20003).OpMode);
            }
        }

        [Fact]
        public void RequestMoldData_AsksTheController_AndItsAnswerComesBackAsMoldData()
        {
            using (var c = ControllerClient.Joined(20004))
            using (var t = TerminalClient.Joined())
            {
                t.Send(new RequestMoldDataMessage(20004, t.NextSequence));
                ControllerClient.Frame req;
                do req = c.Expect(MSGCOMMAND_S2C.MOLD_SUMMARY_INFO_REQ); while (req.Arg(1) == 0);   // skip the join's
                // The request header's Arg1 holds the four loopback address bytes.
                Assert.Equal(new byte[] { 127, 0, 0, 1 }, req.Header.Arg1);
                // The body is the mold name, then field A1 padded with NULs to four bytes, then 42
                // as a 4-byte int in machine byte order.
                var body = Ascii("M1").Concat(Ascii("A1\0\0")).Concat(BitConverter.GetBytes(42)).ToArray();
                // The request's Arg(1) and Arg(2) are echoed back in the reply.
                c.Send(MSGCOMMAND_C2S.MOLD_SUMMARY_INFO_REPLY, body, 2, req.Arg(1), req.Arg(2));
                var data = t.Expect<MoldDataMessage>(m => m.ControllerId == 20004);
                Assert.Equal("M1", data.MoldId);
                Assert.Equal(42, data.Data["A1"]);
            }
        }

        [Fact]
        public void ReadMoldData_GivesTheCachedSetting()
        {
            using (var c = ControllerClient.Joined(20005))
            using (var t = TerminalClient.Joined())
            {
                // The audit carries 73 and 70, and the later read must return 73 as the cached
                // value.
                c.Send(MSGCOMMAND_C2S.AUDIT_TRAIL, Ascii("Z_QDHLDPRS\0"), 73, 70);
                t.Expect<ControllerStatusMessage>(m => m.ControllerId == 20005 && m.Audit.Key != null);
                t.Send(new ReadMoldDataMessage(20005, "Z_QDHLDPRS", t.NextSequence));
                var v = t.Expect<MoldDataValueMessage>(m => m.ControllerId == 20005);
                Assert.Equal("Z_QDHLDPRS", v.Field);
                Assert.Equal(73, v.Value);
            }
        }

        [Fact]
        public void OperatorInfo_ReachesTheControllerAsPwdLevelReply()
        {
            using (var c = ControllerClient.Joined(20006))
            using (var t = TerminalClient.Joined())
            {
                t.Send(new OperatorInfoMessage(20006, 42, "Ann", "12", 3, t.NextSequence));
                var reply = c.Expect(MSGCOMMAND_S2C.PWDLEVEL_REPLY);
                // The operator's level 3 arrives as Arg(1), the id 42 as Arg(3), and the name as
                // text.
                Assert.Equal(3u, reply.Arg(1));
                Assert.Equal(42u, reply.Arg(3));
                Assert.Equal("Ann", reply.Text);
            }
        }

        [Fact]
        public void JobCardsList_ReachesTheControllerAsJobCardListReply()
        {
            using (var c = ControllerClient.Joined(20007))
            using (var t = TerminalClient.Joined())
            {
                var cards = new Dictionary<string, JobCard> { ["JC1"] = new JobCard("JC1", "M1", 5, 10) };
                t.Send(new JobCardsListMessage(20007, cards, t.NextSequence));
                var reply = c.Expect(MSGCOMMAND_S2C.JOBCARD_LIST_REPLY);
                // Arg(1) carries the controller serial and Arg(2) the card count.
                Assert.Equal(20007u, reply.Arg(1));
                Assert.Equal(1u, reply.Arg(2));
                // NUL padding is trimmed before matching the @-joined card fields: id, mold, id
                // again, then the two numbers.
                Assert.EndsWith("@JC1@M1@JC1@5@10", reply.Text.TrimEnd('\0'));
            }
        }

        [Fact]
        public void Pushes_ReachOnlyTerminalsWhoseFiltersAllowThem()
        {
            // x drops the filters for alarms, cycle data, actions and job cards; y drops audits,
            // the list and operators. Each of them should therefore receive only its own kinds
            // below.
            var lackX = Filters.Alarms | Filters.CycleData | Filters.Actions | Filters.JobCardsList;
            var lackY = Filters.Audits | Filters.ControllersList | Filters.OperatorsList;
            using (var all = TerminalClient.Joined())
            using (var x = TerminalClient.Joined("8888", Filters.AllJobs & ~lackX))
            using (var y = TerminalClient.Joined("8888", Filters.AllJobs & ~lackY))
            using (var c = ControllerClient.Joined(20008))
            {
                c.Send(MSGCOMMAND_C2S.ALARMRAISED, Ascii("AL01\0"), 1);
                c.Send(MSGCOMMAND_C2S.AUDIT_TRAIL, Ascii("Z_QDINJSPD\0"), 5, 4);
                c.Send(MSGCOMMAND_C2S.OPMODE_CHANGE, null, (uint)OPMODE.MANUAL, (uint)OPMODE.UNKNOWN);
                c.Send(MSGCOMMAND_C2S.CYCLE_DATA, Ascii("Z_QDGODCNT\0Z_QDCYCTIM@42\012.5\0"), 2);
                c.Send(MSGCOMMAND_C2S.ACTION_CHANGE, null, 7);
                // The four ASCII digits are packed into one uint32 as the password argument.
                c.Send(MSGCOMMAND_C2S.PWDLEVEL_REQ, null, BitConverter.ToUInt32(Ascii("9876"), 0));
                c.Send(MSGCOMMAND_C2S.JOBCARD_LIST_REQ);

                var forX = new[] { "Audit", "OpMode", "LoginOperator" };
                var forY = new[] { "Alarm", "CycleData", "ControllerAction", "RequestJobCardsList" };
                // Each Collect waits until every expected kind has arrived, and Distinct ignores
                // repeats.
                var toAll = Collect(all, 20008, g => forX.Concat(forY).All(k => g.Any(m => Kind(m) == k))).Select(Kind).ToList();
                var toX = Collect(x, 20008, g => forX.All(k => g.Any(m => Kind(m) == k))).Select(Kind).ToList();
                var toY = Collect(y, 20008, g => forY.All(k => g.Any(m => Kind(m) == k))).Select(Kind).ToList();

                Assert.Equal(forX.Concat(forY).OrderBy(k => k), toAll.Distinct().OrderBy(k => k));
                Assert.Equal(forX.OrderBy(k => k), toX.Distinct().OrderBy(k => k));
                Assert.Equal(forY.OrderBy(k => k), toY.Distinct().OrderBy(k => k));
            }
        }

        [Fact]
        public void Alive_IsSentToANewTerminalAtOnce()
        {
            using (var t = new TerminalClient())
                t.Expect<AliveMessage>(timeoutMs: 2000);
        }

        [Fact]
        public void Refusals_BeforeJoin_StaleSequence_TerminalSentIndirect_WrongPassword()
        {
            using (var t = new TerminalClient())
            {
                // Each refused message is followed by a quiet wait, as the server's in-threads may reorder.
                Func<string[]> heard = () =>
                {
                    var got = new List<string>();
                    // Non-Alive messages are collected until 400 ms pass with nothing new.
                    try { while (true) got.Add(Kind(t.Expect<Message>(m => !(m is AliveMessage), 400))); } catch (TimeoutException) { }
                    return got.ToArray();
                };
                // A request sent before any join gets no answer.
                t.Send(new RequestControllersListMessage(1));
                Assert.Empty(heard());
                t.Send(new JoinMessage(null, "8888", Filters.AllJobs, 10));
                t.Expect<JoinResponseMessage>();
                // Sequence 10 equals the join's own sequence, so this request is refused as stale.
                t.Send(new RequestControllersListMessage(10));
                // A status message sent by a terminal is refused.
                t.Send(new ControllerStatusMessage(20009, "AL09", true, DateTime.Now, 0));
                Assert.Empty(heard());
                // Sequence 11 is past the join's, so this request is answered.
                t.Send(new RequestControllersListMessage(11));
                Assert.Equal(new[] { "ControllersList" }, heard());
                t.Send(new JoinMessage(null, "9999", Filters.AllJobs, 20));
                var refused = t.Expect<JoinResponseMessage>();
                // A wrong password gives result 99 and level 0.
                Assert.Equal(99u, refused.Result);
                Assert.Equal(0, refused.Level);
                t.Send(new RequestControllersListMessage(21));
                // After the refused join, the terminal's request gets no answer.
                Assert.Empty(heard());
            }
        }

        [Fact]
        public void ClosedTerminal_IsRemovedFromCoreAndWebStatus()
        {
            // A second live connection from the same ip:port (JoinResponse 99) can't be made by a
            // real client: the server keys by the remote endpoint of its one listening port.
            var before = server.Core.Terminals.Select(x => $"{x.IP}:{x.Port}").ToList();
            string key;
            using (var t = TerminalClient.Joined())
            {
                // The new terminal's endpoint is the single one not present before it joined.
                key = server.Core.Terminals.Select(x => $"{x.IP}:{x.Port}").Except(before).Single();
                Assert.True(iChen.Persistence.Web.Host.CurrentStatus.Clients.ContainsKey(key));
            }
            // Removal is waited for, up to 30 checks 100 ms apart, about 3 seconds.
            for (var i = 0; i < 30 && server.Core.Terminals.Any(x => $"{x.IP}:{x.Port}" == key); i++) Thread.Sleep(100);
            Assert.DoesNotContain(server.Core.Terminals, x => $"{x.IP}:{x.Port}" == key);
            // Closing the terminal must also remove it from the web host's client list.
            Assert.False(iChen.Persistence.Web.Host.CurrentStatus.Clients.ContainsKey(key));
        }
    }
}
