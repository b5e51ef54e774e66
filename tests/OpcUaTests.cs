/*
 * Checks the OPC UA node tree built by ControllersNodeManager. Each test seeds controller 30010 in
 * the store, builds a fresh manager from the store and cache, starts a server on it and reads
 * nodes by path under Machines. The tests cover the fields published at start and adding and
 * changing a machine through UpdateControllerAsync. They also cover settings, cycle data and
 * alarms, and that the listener factory refuses to build without a licence.
 */
using System;
using System.Collections.Generic;
using iChen.OpenProtocol;
using iChen.Persistence.Server;
using Opc.UaFx;
using Unity;
using welveTo.OPCUA;
using welveTo.Services;
using Xunit;

namespace welveTo.Tests
{
    [Collection("server")]
    public class OpcUaTests
    {
        readonly ServerFixture fx;
        readonly ICacheService cache;
        readonly ControllersNodeManager nodes;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own seeded record,
        /// manager and server.
        /// </summary>
        public OpcUaTests(ServerFixture fx)
        {
            this.fx = fx;
            cache = fx.Container.Resolve<ICacheService>();
            DataStore.AddControllerAsync(30010, "default", "Press-10", ControllerTypes.Ai_01, "1.5", "M-OPC", "127.0.0.1:4000", true).Wait();
            nodes = new ControllersNodeManager(new FileLog(typeof(ControllersNodeManager)), fx.Container.Resolve<IDataStoreService>(), cache);
            new iChenOpcUaServer("opc.tcp://localhost:0/test", nodes).Start();
        }

        /// <summary>
        /// Fails unless the node exists and holds exactly a T, then returns its value.
        /// </summary>
        T Value<T>(string path) => Assert.IsType<OpcDataVariableNode<T>>(nodes.FindNode("Machines/" + path)).Value;

        static ControllerInfo Info(uint serial, string name, string model, string version, string ip) =>
            new ControllerInfo(new iChen.Persistence.Server.Controller { ID = (int)serial, OrgId = "default", Name = name, Type = ControllerTypes.Ai_02, Version = version, Model = model, IP = ip });

        [Fact]
        public void Start_PublishesStoredMachinesWithFixedFields()
        {
            Assert.Equal(30010u, Value<uint>("30010/SerialId"));
            Assert.Equal("Press-10", Value<string>("30010/DisplayName"));
            Assert.Equal("M-OPC", Value<string>("30010/Model"));
            Assert.Equal("Ai_01", Value<string>("30010/ControllerType"));
            Assert.Equal("127.0.0.1:4000", Value<string>("30010/IP"));
            Assert.False(Value<bool>("30010/IsConnected"));
            // A stored machine that has not connected starts as not connected and offline.
            Assert.Equal(OpModes.Offline, Value<OpModes>("30010/OpMode"));
            foreach (var folder in new[] { "Settings", "LastCycleData", "Alarms" })
                Assert.IsType<OpcFolderNode>(nodes.FindNode("Machines/30010/" + folder));
        }

        [Fact]
        public void UpdateController_AddsUnseenMachine_ThenChangesItsFields()
        {
            // As a joining controller does before it reports itself.
            cache.SetFieldDictionary(30011, "Settings", new Dictionary<string, double> { ["Z_SET1"] = 1.5 }).Wait();
            cache.SetFieldDictionary(30011, "LastCycleData", new Dictionary<string, double>()).Wait();

            nodes.UpdateControllerAsync(Info(30011, "Press-11", "M-1", "1.0", "127.0.0.1:5000")).Wait();
            Assert.Equal("M-1", Value<string>("30011/Model"));
            Assert.Equal(1.5f, Value<float>("30011/Settings/Z_SET1"));

            // A second update for the same serial changes the fields in place; the Version passed
            // in shows up as the protocol version node.
            nodes.UpdateControllerAsync(Info(30011, "Press-11b", "M-2", "2.1", "127.0.0.2:5001")).Wait();
            Assert.Equal(new[] { "Press-11b", "M-2", "2.1", "127.0.0.2:5001", "Ai_02" }, new[] {
                Value<string>("30011/DisplayName"), Value<string>("30011/Model"), Value<string>("30011/iChenProtocolVersion"),
                Value<string>("30011/IP"), Value<string>("30011/ControllerType") });
        }

        [Fact]
        public void SettingCycleDataAndAlarm_GetNodeOnFirstReport_ChangeOnNext()
        {
            // On its first report, each key gets a new node under its folder.
            nodes.UpdateControllerSetting(30010, "Z_SET2", 1f);
            nodes.UpdateControllerCycleData(30010, "Z_QDCYCTIM", 10f);
            nodes.UpdateControllerAlarm(30010, "ALARM_A", true);
            Assert.Equal(1f, Value<float>("30010/Settings/Z_SET2"));
            Assert.Equal(10f, Value<float>("30010/LastCycleData/Z_QDCYCTIM"));
            // Cycle data nodes get a readable display name rather than the raw key.
            Assert.Equal("Total cycle time (sec)", nodes.FindNode("Machines/30010/LastCycleData/Z_QDCYCTIM").DisplayName);
            Assert.True(Value<bool>("30010/Alarms/ALARM_A"));

            // The lowercase key is expected to update the existing Z_SET2 node, not add a second
            // one.
            nodes.UpdateControllerSetting(30010, "z_set2", 2f);
            nodes.UpdateControllerCycleData(30010, "Z_QDCYCTIM", 11f);
            nodes.UpdateControllerAlarm(30010, "ALARM_A", false);
            Assert.Equal(2f, Value<float>("30010/Settings/Z_SET2"));
            Assert.Equal(11f, Value<float>("30010/LastCycleData/Z_QDCYCTIM"));
            Assert.False(Value<bool>("30010/Alarms/ALARM_A"));
        }

        [Fact]
        public void OpcUaListener_CannotBeBuiltWithoutLicence()
        {
            // With OPC UA not enabled in the config, resolving and calling the named factory is
            // expected to throw.
            Assert.False(fx.Container.Resolve<IConfig>().EnableOpcUa);
            Assert.ThrowsAny<Exception>(() => fx.Container.Resolve<Func<IListener>>("OpcUaListenerFactory")());
        }
    }
}
