/*
 * Checks that protocol messages survive a JSON round trip, that unknown or malformed JSON is
 * refused, and that enum aliases and filter flags keep their values. The round-trip theory takes
 * its cases from TerminalMessages and compares every public property of the rebuilt message with
 * the one sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using iChen.OpenProtocol;
using Newtonsoft.Json;
using Xunit;

namespace welveTo.Tests
{
    public class OpenProtocolTests
    {
        /// <summary>
        /// MemberData needs each case as an object array, so every message is wrapped in a
        /// one-element array.
        /// </summary>
        public static IEnumerable<object[]> TerminalMessages() => new Message[] {
            new JoinMessage("org1", "8888", Filters.Alarms | Filters.Actions, 11, -3),
            new RequestControllersListMessage(12, 2),
            new RequestMoldDataMessage(30001, 13, 1),
            new ReadMoldDataMessage(30001, "Z_QDCYCTIM", 14, 1),
            new JobCardsListMessage(30001, new Dictionary<string, JobCard> { ["JC1"] = new JobCard("JC1", "M1", 5, 10) }, 15, 1),
            new OperatorInfoMessage(30001, 7, "Ann", "1234", 3, 16, 1),
            new AliveMessage(),
        }.Select(m => new object[] { m });

        [Theory, MemberData(nameof(TerminalMessages))]
        public void ParseJSON_RebuildsTerminalMessages(Message sent)
        {
            var back = Message.ParseJSON(sent.ToJSON());

            Assert.IsType(sent.GetType(), back);
            // Both property values are serialized to JSON before comparing, so dictionaries such
            // as the job cards compare by content rather than by reference.
            foreach (var p in sent.GetType().GetProperties())
                Assert.Equal(JsonConvert.SerializeObject(p.GetValue(sent)), JsonConvert.SerializeObject(p.GetValue(back)));
        }

        [Theory]
        [InlineData("{\"type\":\"NoSuchThing\",\"sequence\":1}")]
        [InlineData("{\"sequence\":1}")]
        [InlineData("{\"type\":\"Alive\"")]
        [InlineData("not json")]
        public void ParseJSON_RefusesUnknownOrMalformed(string json)
        {
            Assert.ThrowsAny<Exception>(() => Message.ParseJSON(json));
        }

        [Fact]
        public void Enums_AliasesAndFilterBits()
        {
            Assert.Equal(Languages.Unknown, Languages.NULL);
            Assert.Equal(Languages.B5, Languages.TC);
            Assert.Equal(Languages.GB, Languages.CN);
            Assert.Equal(Languages.JA, Languages.JP);
            Assert.Equal(Languages.EN, Languages.en);
            Assert.Equal(OpModes.Unknown, OpModes.NULL);
            Assert.Equal(OpModes.Offline, OpModes.OFFLINE);
            Assert.Equal(JobModes.Offline, JobModes.LOG_OFF);
            Assert.Equal(ControllerTypes.Unknown, ControllerTypes.NULL);
            // The "00" format pads the number, so i = 3 looks up the name ID03, which must parse
            // back to the value 3.
            for (int i = 1; i <= 15; i++)
                Assert.Equal(i, (int)(JobModes)Enum.Parse(typeof(JobModes), $"ID{i:00}"));

            Assert.Equal(0, (int)Filters.None);
            Assert.Equal(Filters.Actions, Filters.ReportControllerAction);
            var gates = new[] { Filters.ControllersList, Filters.CycleData, Filters.MoldsData, Filters.Actions,
                Filters.Alarms, Filters.Audits, Filters.JobCardsList, Filters.OperatorsList };
            // Subtracting one flips the lowest set bit and every bit below it, so the AND is zero
            // only for a single bit. For example, 8 & 7 = 0 passes, but 12 & 11 = 8 fails.
            Assert.All(gates, f => Assert.True(f != 0 && ((int)f & ((int)f - 1)) == 0, f + " is not one bit"));
            // Together with the one-bit check, distinctness means each gate has a bit of its own.
            Assert.Equal(gates.Length, gates.Distinct().Count());
        }
    }
}
