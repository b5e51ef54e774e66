/*
 * Calls the data-store service directly to cover joining controllers, writing and reading molds in
 * list and keyed form, and finding the default users. Controller records are written in the
 * background after Join returns. Stored therefore polls the default organisation's list until the
 * record is there and passes a check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using iChen.OpenProtocol;
using Unity;
using welveTo.Services;
using Xunit;

namespace welveTo.Tests
{
    [Collection("server")]
    public class DataStoreTests
    {
        readonly IDataStoreService store;
        readonly ServerFixture fx;

        public DataStoreTests(ServerFixture fx)
        {
            this.fx = fx;
            store = fx.Container.Resolve<IDataStoreService>();
        }

        /// <summary>Join stores in the background: waits until the stored record passes the check.</summary>
        iChen.Persistence.Server.Controller Stored(uint serial, Func<iChen.Persistence.Server.Controller, bool> ready)
        {
            // Polls every 20 ms for up to 5 seconds. On timeout it returns whatever it found,
            // possibly null or not yet updated, and leaves the failure to the caller's asserts.
            for (var until = DateTime.Now.AddSeconds(5); ; Thread.Sleep(20))
            {
                store.GetControllers("default").Result.TryGetValue((int)serial, out var c);
                if ((c != null && ready(c)) || DateTime.Now > until) return c;
            }
        }

        [Fact]
        public void Join_AddsNewControllerEnabled_ThenUpdatesIt()
        {
            const uint serial = 30500;

            // A new controller is expected to be enabled, in the default organisation, and named
            // by its serial.
            var joined = store.Join(serial, ControllerTypes.Ai_01, "1.2", "M-A", "127.0.0.1:1").Result;
            Assert.True(joined.IsEnabled);
            var added = Stored(serial, c => true);
            Assert.NotNull(added);
            Assert.Equal(new object[] { "default", serial.ToString(), ControllerTypes.Ai_01, "1.2", "M-A", "127.0.0.1:1", true },
                new object[] { added.OrgId, added.Name, added.Type, added.Version, added.Model, added.IP, added.IsEnabled });

            var again = store.Join(serial, ControllerTypes.Ai_02, "1.3", "M-B", "127.0.0.1:2").Result;
            Assert.True(again.IsEnabled);
            Assert.Equal("M-B", again.Model);
            // The returned record already has the new model, but the stored one may lag, so this
            // waits for M-B.
            var updated = Stored(serial, c => c.Model == "M-B");
            Assert.Equal(new object[] { serial.ToString(), ControllerTypes.Ai_02, "1.3", "127.0.0.1:2", true },
                new object[] { updated.Name, updated.Type, updated.Version, updated.IP, updated.IsEnabled });
        }

        [Fact]
        public void Molds_WrittenInBothForms_ReadBackInBoth_AndFoundByKeyword()
        {
            const uint serial = 30001;
            const string tag = "Mold";

            // The list form stores each value at its index; the keyed form stores only the given
            // keys.
            var listId = store.WriteMold(serial, "Alpha-" + tag, new ushort[] { 1, 0, 3 }).Result;
            var rawId = store.WriteRawMold(serial, "Beta-" + tag, new Dictionary<ushort, ushort> { [0] = 5, [4] = 7 }).Result;
            Assert.True(listId > 0 && rawId > 0 && listId != rawId);

            Assert.Equal(new ushort[] { 1, 0, 3 }, store.GetMoldSettings(listId).Result);
            // Read back keyed, the list form keeps its zero: indexes 0, 1, 2 map to 1, 0, 3.
            Assert.Equal(new Dictionary<ushort, ushort> { [0] = 1, [1] = 0, [2] = 3 }, store.GetRawMoldSettings(listId).Result);
            // Read back as a list, the keyed form fills gaps with zeros up to its highest key:
            // keys 0 and 4 give 5, 0, 0, 0, 7.
            Assert.Equal(new ushort[] { 5, 0, 0, 0, 7 }, store.GetMoldSettings(rawId).Result);
            Assert.Equal(new Dictionary<ushort, ushort> { [0] = 5, [4] = 7 }, store.GetRawMoldSettings(rawId).Result);
            Assert.Equal("Alpha-" + tag, store.GetMold(listId).Result.Name);

            // Written again under the same name: the same mold, with the settings replaced.
            Assert.Equal(listId, store.WriteMold(serial, "Alpha-" + tag, new ushort[] { 9 }).Result);
            // The old values 0 and 3 are gone, so writing replaces the settings rather than
            // merging them.
            Assert.Equal(new ushort[] { 9 }, store.GetMoldSettings(listId).Result);
            Assert.Equal(rawId, store.WriteRawMold(serial, "Beta-" + tag, new Dictionary<ushort, ushort> { [1] = 8 }).Result);
            Assert.Equal(new Dictionary<ushort, ushort> { [1] = 8 }, store.GetRawMoldSettings(rawId).Result);

            // The keyword matches both names, so both ids come back; sorting makes the check
            // independent of the store's order.
            Assert.Equal(new[] { listId, rawId }, store.GetMoldListByPattern(serial, tag).Result.Select(m => m.ID).OrderBy(i => i));
            Assert.Equal(new[] { rawId }, store.GetMoldListByPattern(serial, "Beta-" + tag).Result.Select(m => m.ID));
            // Another serial sees none of these molds.
            Assert.Empty(store.GetMoldListByPattern(serial + 1, tag).Result);
        }

        [Fact]
        public void Users_DefaultsSeeded_FoundByOrgAndPassword_InitAgainChangesNothing()
        {
            var users = fx.Container.Resolve<IUserService>();
            fx.Container.Resolve<IConfigService>().Init();   // Core's constructor ran it once already

            var admin = users.GetUser("default", "8888").Result;
            // 8888 is expected to be Admin, level 10, with all jobs.
            Assert.Equal(new object[] { "Admin", (byte)10, Filters.AllJobs }, new object[] { admin.Name, admin.AccessLevel, admin.Filters });
            var basic = users.GetUser("default", "1111").Result;
            Assert.Equal(new object[] { "User001", (byte)1, Filters.BasicJobs }, new object[] { basic.Name, basic.AccessLevel, basic.Filters });
            // An unknown password and a known password in another organisation both give null.
            Assert.Null(users.GetUser("default", "9999").Result);
            Assert.Null(users.GetUser("elsewhere", "8888").Result);
        }
    }
}
