/*
 * Tests the caching, archive, cloud-store and web-status services against the server that
 * ServerFixture starts once for the "server" collection. One shared RoundTrip runs against two
 * caches: the in-memory cache resolved from the server's container, and a CacheService over
 * CloudSharedCache built from the persistence test config. The store test writes through
 * CloudStoreService, then reads back the SQLite archive file and the JSON batch files left in the
 * cloud-store folder. The web test joins a TCP controller and polls the HTTP status page until
 * that controller appears.
 */
using iChen.OpenProtocol;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Unity;
using welveTo.Services;
using Xunit;

namespace welveTo.Tests
{
    /// <summary>The caches, archive, cloud store and web host, each through the service that uses it.</summary>
    [Collection("server")]
    public class PersistenceServicesTests
    {
        /// <summary>Turns on the cloud cache, the archive and the cloud store (test data beside welveTo.dll).</summary>
        static readonly IConfig TestConfig = new Config(null, "persistence-test.config");
        /// <summary>
        /// Base directory of the test run, where the archive database and the cloud-store folder
        /// are written.
        /// </summary>
        static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;

        readonly ServerFixture server;
        public PersistenceServicesTests(ServerFixture server) { this.server = server; }

        [Fact]
        public void CacheService_InMemory_RoundTrip() =>
            RoundTrip(server.Container.Resolve<ICacheService>(), 40001, "org-40001");

        [Fact]
        public void CacheService_CloudCache_RoundTrip()
        {
            // The cache is disposed once the round trip ends.
            using (var cache = new CacheService(TestConfig, new CloudSharedCache(TestConfig)))
                RoundTrip(cache, 40011, "org-40011");
        }

        /// <summary>
        /// Typed fields (enums as int), the null-string marker, the Settings item, and the listing:
        /// orgId matched ignoring case, removed and offline machines left out, the port appended,
        /// the caller's name preferred.
        /// </summary>
        static void RoundTrip(ICacheService cache, uint serial, string org)
        {
            // Three machines follow on from the given serial; for 40001 these are 40002 (offline)
            // and 40003 (removed). The two callers use 40001 and 40011, so their ranges never
            // overlap.
            uint offline = serial + 1, removed = serial + 2;
            var time = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            foreach (var id in new[] { serial, offline, removed })
            {
                // The serial id is registered with its org and awaited before the parallel field
                // writes for that id begin.
                cache.SetSerialId(id, org).Wait();
                Task.WaitAll(
                    cache.SetFieldInt(id, "OP_ControllerType", (int)ControllerTypes.CDC2K),
                    cache.SetFieldString(id, "Version", "1.2.3"),
                    cache.SetFieldString(id, "Model", "M-200"),
                    cache.SetFieldString(id, "IP", "10.1.2.3"),
                    cache.SetFieldInt(id, "Port", 502),
                    cache.SetFieldDateTime(id, "LastConnectionTime", time),
                    cache.SetFieldInt(id, "OP_Opmode", (int)(id == offline ? OpModes.Offline : OpModes.SemiAuto)),
                    cache.SetFieldInt(id, "OP_Jobmode", (int)JobModes.ID03),
                    cache.SetFieldUint(id, "OperatorId", 7u),
                    cache.SetFieldString(id, "MoldName", "MOLD-A"),
                    cache.SetFieldString(id, "JobCardId", null),
                    cache.SetFieldBool(id, "Alarm", true),
                    cache.SetFieldDouble(id, "Temp", 210.5),
                    cache.SetFieldDictionary(id, "Settings", new Dictionary<string, double>()),
                    cache.SetFieldDictionary(id, "LastCycleData", new Dictionary<string, double> { ["Z_QDCYCTIM"] = 12.5 }));
            }
            // Settings was stored empty above, so this single-item write must add Z_QDTEMP to the
            // existing dictionary.
            cache.SetFieldDictionaryItem(serial, "Settings", "Z_QDTEMP", 3.5).Wait();
            cache.RemoveSerialId(removed).Wait();

            Assert.Equal((int)OpModes.SemiAuto, cache.GetFieldInt(serial, "OP_Opmode").Result);
            Assert.Equal(7u, cache.GetFieldUint(serial, "OperatorId").Result);
            Assert.True(cache.GetFieldBool(serial, "Alarm").Result);
            Assert.Equal(210.5, cache.GetFieldDouble(serial, "Temp").Result);
            // JobCardId was written as null and must read back as null, not as an empty string.
            Assert.Null(cache.GetFieldString(serial, "JobCardId").Result);
            // Both the value and the UTC kind of the stored time are checked.
            Assert.Equal(DateTimeKind.Utc, cache.GetFieldDateTime(serial, "LastConnectionTime").Result.Kind);
            Assert.Equal(time, cache.GetFieldDateTime(serial, "LastConnectionTime").Result);
            // The item is read both alone and through the whole dictionary, and both reads must
            // give 3.5.
            Assert.Equal(3.5, cache.GetFieldDictionaryItem(serial, "Settings", "Z_QDTEMP").Result);
            Assert.Equal(3.5, cache.GetFieldDictionary(serial, "Settings").Result["Z_QDTEMP"]);

            // Passing the org in upper case checks that the orgId match ignores case. The names
            // map gives a display name only for serial.
            var list = cache.GetAllControllers(org.ToUpperInvariant(), new Dictionary<uint, string> { [serial] = "Press 1" }).Result
                .Where(c => c.ControllerId >= serial && c.ControllerId <= removed).ToList();
            // Exactly one machine remains, because the offline and removed machines are left out.
            var m = Assert.Single(list);
            Assert.Equal(serial, m.ControllerId);
            Assert.Equal(ControllerTypes.CDC2K, m.ControllerType);
            Assert.Equal(OpModes.SemiAuto, m.OpMode);
            Assert.Equal(JobModes.ID03, m.JobMode);
            Assert.Equal("10.1.2.3:502", m.IP);
            Assert.Equal("Press 1", m.DisplayName);
            Assert.Equal(7u, m.OperatorId);
            Assert.Equal("MOLD-A", m.MoldId);
            Assert.Equal(time, m.LastConnectionTime);
            Assert.Equal(DateTimeKind.Utc, m.LastConnectionTime.Kind);
            Assert.Equal(12.5, m.LastCycleData["Z_QDCYCTIM"]);

            // Without an orgId the removed machine is listed again; the offline one never is.
            var all = cache.GetAllControllers(null, null).Result.Select(c => c.ControllerId).ToList();
            Assert.Contains(removed, all);
            Assert.DoesNotContain(offline, all);
        }

        [Fact]
        public void CloudStoreService_WritesArchiveRowsAndCloudBatch()
        {
            const uint serial = 40021;
            // The archive file and the upload folder are deleted first, so the counts below see
            // only this run's writes.
            var db = Path.Combine(Here, "archive-test.db");
            var folder = Path.Combine(Here, TestConfig.CloudStore_Account);
            File.Delete(db);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);

            // The time carries a +8 hour offset.
            var t = new DateTimeOffset(2024, 5, 6, 7, 8, 9, TimeSpan.FromHours(8));
            // All reads happen after the store has been disposed.
            using (var store = new CloudStoreService(TestConfig, new FileLog(typeof(PersistenceServicesTests))))
            {
                store.WriteAlarm("default", serial, t, "Z_ALARM1", 5);
                // The second alarm is written with 0, while the first uses 5.
                store.WriteAlarm("default", serial, t, "Z_ALARM2", 0);
                store.WriteCycleData("default", serial, OpModes.Auto, JobModes.ID01, 3, "JC1", "MOLD-A", new Dictionary<string, double> { ["Z_QDCYCTIM"] = 12.5 }, t);
                store.WriteAudit("default", serial, "Z_QDTEMP", 2, 1, 3, t);
                store.WriteMold("default", serial, Guid.NewGuid(), "MOLD-A", new ushort[] { 1, 2 }, t);
                store.WriteControllerJoin("default", serial, "127.0.0.1:1", 3, OpModes.Auto, JobModes.ID01, t);
            }

            using (var conn = new SqliteConnection("Data Source=" + db))
            {
                conn.Open();
                object Scalar(string sql) { using (var cmd = new SqliteCommand(sql, conn)) return cmd.ExecuteScalar(); }
                // Keys are sorted before group_concat, so the result has a fixed order. The alarm
                // written with 5 is expected to be stored as state 1.
                Assert.Equal("Z_ALARM1=1,Z_ALARM2=0", Scalar($"SELECT group_concat(Key || '=' || State) FROM (SELECT * FROM Alarms WHERE Controller = {serial} ORDER BY Key)"));
                foreach (var table in new[] { "CycleData", "AuditTrails", "MoldData" })
                    Assert.Equal(1L, Scalar($"SELECT count(*) FROM {table} WHERE Controller = {serial}"));
                // The single controller-join event is expected to be stored with Connected = 1.
                Assert.Equal(1L, Scalar($"SELECT Connected FROM Events WHERE Controller = {serial}"));
            }

            // The queue may hand the entries on in more than one batch.
            var uploaded = Directory.GetFiles(folder, "*.json").SelectMany(f => JArray.Parse(File.ReadAllText(f))).Select(e => (string)e["Type"]);
            // An ordinal sort makes the comparison independent of batch order. The two alarm
            // writes give the two Alarm entries.
            Assert.Equal(new[] { "Alarm", "Alarm", "AuditTrail", "CycleData", "Event", "MoldData" }, uploaded.OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public async Task WebHost_ServesStatusAndFiles()
        {
            using (var c = new ControllerClient())
            using (var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{ServerFixture.Config.iChenWeb_Port}/"), Timeout = TimeSpan.FromSeconds(5) })
            {
                // The reply is awaited so the controller has joined before polling starts.
                c.Join(40031);
                c.Expect(MSGCOMMAND_S2C.JOIN_REPLY);

                JObject status = null;
                // A controller counts as listed once some entry under Controllers contains
                // "(40031)".
                bool Joined() => status != null && status["Controllers"].Children<JProperty>().Any(p => ((string)p.Value).Contains("(40031)"));
                // The status page is polled every 100 ms for up to 5 seconds, until the joined
                // controller appears in it.
                for (var until = DateTime.Now.AddSeconds(5); DateTime.Now < until && !Joined(); await Task.Delay(100))
                    status = JObject.Parse(await http.GetStringAsync("status"));
                // The reported version must equal the version of the assembly that contains Core.
                Assert.Equal(typeof(Core).Assembly.GetName().Version.ToString(), (string)status["Version"]);
                Assert.True((bool)status["IsRunning"]);
                Assert.True(Joined());

                // The web host also serves static files.
                Assert.Contains("welveTo test page", await http.GetStringAsync("index.html"));
            }
        }
    }
}
