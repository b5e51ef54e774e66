/*
 * Publishes machine controllers as an OPC UA address space under a "Machines" folder, with one
 * folder per controller that holds fixed info variables and Settings, LastCycleData and Alarms
 * subfolders. CreateNodes runs first and sets m_Root, which AddNewController needs as the parent
 * for every controller folder. It loads stored controllers from the data store. After that,
 * UpdateControllerAsync and the per-value update methods create variables the first time they see
 * them and write only changed values afterwards. Three kinds of lock share the state:
 * m_Controllers guards the controller map, each model guards its own updates, and the manager
 * itself (`this`) guards edits to the node tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using iChen.OpenProtocol;
using iChen.Persistence.Server;

using welveTo.Services;
using Opc.Ua;
using Opc.UaFx;
using Opc.UaFx.Server;

namespace welveTo.OPCUA
{
    public class ControllersNodeManager : OpcNodeManager
    {
        /// <summary>
        /// The namespace URI passed to the base class is the namespace that DefaultNamespaceIndex
        /// refers to when CreateNodes names the root folder.
        /// </summary>
        public ControllersNodeManager(ILogger log, IDataStoreService dataStoreService, ICacheService cacheService)
            : base("http://vendor.example/iChen/UA/machines")
        {
            this.log = log;

            dataStore = dataStoreService;
            cache = cacheService;
        }

        /// <summary>
        /// Parent of every controller folder; it stays null until CreateNodes runs.
        /// </summary>
        private OpcFolderNode m_Root;

        /// <summary>
        /// Maps serial number to that controller's model; CreateControllerNodesAsync and
        /// UpdateControllerAsync add entries, and FindController and UpdateControllerAsync read
        /// them.
        /// </summary>
        private readonly IDictionary<uint, ControllerOpcUaModel> m_Controllers = new Dictionary<uint, ControllerOpcUaModel>();

        private readonly ILogger log;

        private readonly IDataStoreService dataStore;

        private readonly ICacheService cache;

        /// <summary>
        /// Describes one fixed info variable shown under a controller folder; the generic subclass
        /// supplies the typed node and how its value is read from an IController.
        /// </summary>
        private abstract class FieldDefinition
        {
            public string Name { get; }
            public string Description { get; }
            public bool ReadOnly { get; }

            /// <summary>
            /// Variables are read-only unless read_only is passed as false; every entry in Fields
            /// uses the default.
            /// </summary>
            public FieldDefinition(string name, string description, bool read_only=true)
            {
                Name = name;
                Description = description;
                ReadOnly = read_only;
            }

            public abstract IOpcNode AddVariable(ControllerOpcUaModel model, IController controller);

            public abstract void UpdateVariable(ControllerOpcUaModel model, IController controller, ILogger log);
        }

        private class FieldDefinition<T>: FieldDefinition
        {
            /// <summary>
            /// Pulls this field's value out of a controller; called once on creation and again on
            /// every update.
            /// </summary>
            protected Func<IController, T> MapField { get; }

            public FieldDefinition(string name, Func<IController, T> map, string description, bool read_only=true) : base(name, description, read_only)
            {
                MapField = map;
            }

            /// <summary>
            /// The node is created directly under the controller folder with the field name as its
            /// name, and it is stored in the model by that name so UpdateVariable can find it
            /// later.
            /// </summary>
            private IOpcNode AddVariable(ControllerOpcUaModel model, T value)
            {
                var node = new OpcDataVariableNode<T>(model.Root, Name, value);

                node.Description = Description;

                // Save field
                model[Name] = node;

                // Both the access level and the write mask are restricted, so clients can read the
                // value but cannot write it or change its attributes.
                if (ReadOnly)
                {
                    node.UserAccessLevel = node.AccessLevel = OpcAccessLevel.CurrentRead;
                    node.UserWriteAccess = node.WriteAccess = OpcAttributeWriteAccess.None;
                }

                return node;
            }

            public override IOpcNode AddVariable(ControllerOpcUaModel model, IController controller) =>
                AddVariable(model, MapField(controller));

            /// <summary>
            /// Writes the new value only when it differs from the current one, which keeps
            /// unchanged fields quiet. The change reaches clients through the ApplyChanges call on
            /// the controller root at the end of UpdateControllerAsync, because this method applies
            /// nothing itself.
            /// </summary>
            public override void UpdateVariable(ControllerOpcUaModel model, IController controller, ILogger log)
            {
                var node = model[Name];

                if (node == null) // not found
                    return;

                // The cast relies on the node having been created by this same definition with the
                // same T.
                var variable = node as OpcDataVariableNode<T>;
                var value = MapField(controller);
                var old_value = variable.Value;

                if (!old_value.Equals(value))
                {
                    variable.Value = value;
                    // Format indexes 2 to 4 are used, so the line shows the serial number, field
                    // name, old value and new value; DisplayId is passed but does not appear in
                    // the output.
                    log?.Debug("[{0}]+{2} : {3} -> {4}", controller.SerialId, controller.DisplayId, Name, old_value, value);
                }
            }
        }

        /// <summary>
        /// Declaration order sets the order in which variables are created under each controller
        /// folder. The Language lambda reads LanguageMapping only when it runs, so declaring that
        /// map later in the class is fine. Any language missing from the map makes its indexer
        /// throw.
        /// </summary>
        private static readonly ICollection<FieldDefinition> Fields = new FieldDefinition[] {
            new FieldDefinition<uint>("SerialId", (c) => c.SerialId, "Unique serial number of machine."),
            new FieldDefinition<string>("ControllerType", (c) => c.OP_ControllerType.ToString(), "Model of computer controller on machine."),
            new FieldDefinition<string>("DisplayName", (c) => c.DisplayId, "Display name of machine."),
            new FieldDefinition<string>("iChenProtocolVersion", (c) => c.Version.ToString(), "Version of iChen protocol."),
            new FieldDefinition<string>("Firmware", (c) => c.Firmware ?? "", "Version of controller firmware."),
            new FieldDefinition<string>("ProgramId", (c) => c.ProgramId ?? "", "Version of control program in controller."),
            new FieldDefinition<string>("Model", (c) => c.Model, "Model of machine."),
            new FieldDefinition<string>("IP", (c) => $"{c.IP}:{c.Port}", "IP address of machine."),
            new FieldDefinition<string>("Language", (c) => LanguageMapping[c.OP_Language], "Current HMI language."),
            new FieldDefinition<bool>("IsConnected", (c) => c.OpMode != OPMODE.OFFLINE, "Is the machine on-line?"),
            new FieldDefinition<bool>("IsUnderJobCardControl", (c) => c.IsUnderJobCardControl, "Is the machine under centralized job-card control?"),
            new FieldDefinition<DateTime>("LastConnectionTime", (c) => c.LastConnectionTime.ToUniversalTime(), "Last connection time of machine."),
            new FieldDefinition<OpModes>("OpMode", (c) => c.OP_Opmode, "Current operating mode of machine."),
            new FieldDefinition<JobModes>("JobMode", (c) => c.OP_Jobmode, "Current job mode of machine."),
            new FieldDefinition<uint>("OperatorId", (c) => c.OperatorId, "Unique ID of user/operator logged in at machine."),
            new FieldDefinition<string>("JobCardId", (c) => c.JobCardId ?? "", "Current job card loaded on machine."),
            new FieldDefinition<string>("MoldId", (c) => c.MoldName ?? "", "ID of current mold data set loaded on machine.")
        };

        /// <summary>
        /// Per-controller view of the node tree: the folder nodes plus lookups from name to
        /// variable node for fixed fields, settings, cycle data and alarms.
        /// </summary>
        private class ControllerOpcUaModel
        {
            public uint SerialId { get; }
            public string Name { get; }
            public OpcFolderNode Root { get; }
            public OpcFolderNode SettingsRoot { get; }
            public OpcFolderNode CycleDataRoot { get; }
            public OpcFolderNode AlarmsRoot { get; }

            /// <summary>
            /// All four maps compare keys ignoring case, so "z_qdcyctim" and "Z_QDCYCTIM" resolve
            /// to the same node.
            /// </summary>
            private IDictionary<string, IOpcNode> Fields { get; } =
                new Dictionary<string, IOpcNode>(StringComparer.InvariantCultureIgnoreCase);

            public IDictionary<string, OpcDataVariableNode<float>> Settings { get; } =
                new Dictionary<string, OpcDataVariableNode<float>>(StringComparer.InvariantCultureIgnoreCase);

            public IDictionary<string, OpcDataVariableNode<float>> LastCycleData { get; } =
                new Dictionary<string, OpcDataVariableNode<float>>(StringComparer.InvariantCultureIgnoreCase);

            public IDictionary<string, OpcDataVariableNode<bool>> Alarms { get; } =
                new Dictionary<string, OpcDataVariableNode<bool>>(StringComparer.InvariantCultureIgnoreCase);

            public ControllerOpcUaModel(uint serial, string name, OpcFolderNode root, OpcFolderNode settings, OpcFolderNode cycledata, OpcFolderNode alarms)
            {
                SerialId = serial;
                Name = name;
                Root = root;
                SettingsRoot = settings;
                CycleDataRoot = cycledata;
                AlarmsRoot = alarms;
            }

            /// <summary>
            /// The getter uses the dictionary indexer, which throws for an unknown key rather than
            /// returning null.
            /// </summary>
            public IOpcNode this[string field] { get => Fields[field]; set => Fields[field] = value; }
        }

        /// <summary>
        /// Called by the server framework to build the initial address space. It blocks on the
        /// async load and returns only the root; controller folders were already registered through
        /// AddNode.
        /// </summary>
        protected override IEnumerable<IOpcNode> CreateNodes(OpcNodeReferenceCollection references)
        {
            m_Root = new OpcFolderNode(new OpcName("Machines", DefaultNamespaceIndex));
            // Referencing the standard Objects folder makes "Machines" visible to browsing clients
            // at the top of the address space.
            references.Add(m_Root, OpcObjectTypes.ObjectsFolder);

            log.Debug("Creating controllers for OPC UA...");
            // Create controllers
            try
            {
                // Wait rethrows load failures wrapped in an AggregateException. That exception is
                // logged and rethrown, so a failed load aborts node creation instead of publishing
                // a partial tree.
                CreateControllerNodesAsync().Wait();
            }
            catch(Exception ex)
            {
                log.Error(ex, "Cannot create controllers for OPC UA!");
                throw;
            }

            log.Info("{0} controller(s) exposed via OPC UA.", m_Controllers.Count);

            return new[] { m_Root };
        }

        /// <summary>
        /// Builds folders and fixed variables for every controller that the data store returns for
        /// the "default" key. A new ControllerInfo is built from the stored record for each field.
        /// </summary>
        private async Task CreateControllerNodesAsync()
        {
            // Initialize controllers from cache
            var allControllers = await dataStore.GetControllers("default").ConfigureAwait(false);

            foreach (var controller in allControllers.Values)
            {
                var model = AddNewController((uint)controller.ID, controller.Name);

                foreach (var field in Fields)
                {
                    field.AddVariable(model, new ControllerInfo(controller));
                }
            }
        }

        /// <summary>
        /// Creates a controller folder with its three subfolders, registers it with the server, and
        /// records the model under serialId. A serial that already exists is overwritten in the
        /// map.
        /// </summary>
        private ControllerOpcUaModel AddNewController(uint serialId, string name)
        {
            lock (this)
            {
                // The controller's name and its serial number as text are both used to name the
                // folder.
                var root = new OpcFolderNode(m_Root, OpcName.Get(name, serialId.ToString(), serialId.ToString()));

                var model = m_Controllers[serialId] = new ControllerOpcUaModel(serialId, name, root,
                    new OpcFolderNode(root, "Settings"),
                    new OpcFolderNode(root, "LastCycleData"),
                    new OpcFolderNode(root, "Alarms"));

                AddNode(root);

                log.Debug("New controller {0}: {1}", serialId, name);

                return model;
            }
        }

        #region Setting changes

        /// <summary>
        /// Null for an unknown serial number. Read under the same lock as UpdateControllerAsync's
        /// add, so a new machine being added on another thread cannot corrupt the lookup.
        /// </summary>
        private ControllerOpcUaModel FindController(uint id)
        {
            lock (m_Controllers)
            {
                return m_Controllers.TryGetValue(id, out var c) ? c : null;
            }
        }

        /// <summary>
        /// Updates a single setting. Unknown controller IDs are ignored, and locking the model
        /// serializes this with UpdateControllerAsync. With apply set to true, clients see the
        /// change at once.
        /// </summary>
        public void UpdateControllerSetting(uint id, string field, float value)
        {
            var c = FindController(id);
            if (c == null)
                return;

            lock (c)
            {
                UpdateControllerData("Settings", c.Settings, c.SettingsRoot, id, field, value, null, true);
            }
        }

        /// <summary>
        /// Like UpdateControllerSetting. When CycleDataDescriptions has an entry for the field,
        /// that text becomes the node's name and Description; for example, "Z_QDCYCTIM" appears as
        /// "Total cycle time (sec)". Otherwise the raw field name is used.
        /// </summary>
        public void UpdateControllerCycleData(uint id, string field, float value)
        {
            var c = FindController(id);
            if (c == null)
                return;

            lock (c)
            {
                UpdateControllerData("LastCycleData", c.LastCycleData, c.CycleDataRoot, id, field, value, 
                    (CycleDataDescriptions.ContainsKey(field) ? CycleDataDescriptions[field] : null), true);
            }
        }

        /// <summary>
        /// Alarms are only updated through this method; UpdateControllerAsync does not refresh them
        /// from the cache.
        /// </summary>
        public void UpdateControllerAlarm(uint id, string alarm, bool state)
        {
            var c = FindController(id);
            if (c == null)
                return;

            lock (c)
            {
                UpdateControllerData("Alarms", c.Alarms, c.AlarmsRoot, id, alarm, state, null, true);
            }
        }

        /// <summary>
        /// Creates or updates one variable in a settings, cycle-data or alarm folder. For an unseen
        /// field it adds a read-only node holding the value. For an existing field it writes only a
        /// different value: 12.5 followed by 12.5 does nothing, while 12.5 followed by 13 sets 13
        /// and logs "12.5 -&gt; 13". A change is published immediately only when apply is true.
        /// </summary>
        private void UpdateControllerData<T>(string type, IDictionary<string, OpcDataVariableNode<T>> dict, OpcFolderNode root,
                uint serialId, string field, T value, string description = null, bool apply = false) where T: IEquatable<T>
        {
            OpcDataVariableNode<T> node;
            var changed = false;
            T old_value = default;
            var existing = false;

            lock (dict)
            {
                if (!dict.ContainsKey(field))
                {
                    // Throughout the class `this` is always the innermost lock (m_Controllers or
                    // the model first, then dict, then this); keeping that order when adding locks
                    // avoids a lock cycle.
                    lock (this)
                    {
                        if (description != null)
                        {
                            node = new OpcDataVariableNode<T>(root, OpcName.Get(description, field, field), value);
                            node.Description = description;
                        }
                        else
                        {
                            node = new OpcDataVariableNode<T>(root, field, value);
                        }

                        node.UserAccessLevel = node.AccessLevel = OpcAccessLevel.CurrentRead;
                        node.UserWriteAccess = node.WriteAccess = OpcAttributeWriteAccess.None;

                        AddNode(node);
                    }

                    dict[field] = node;
                    // A new node counts as changed so it is applied, but it is not logged, because
                    // existing stays false.
                    changed = true;
                }
                else
                {
                    node = dict[field];
                    old_value = node.Value;
                    existing = true;

                    if (!old_value.Equals(value))
                    {
                        node.Value = value;
                        changed = true;
                    }
                }
            }

            if (changed)
            {
                if (apply)
                {
                    lock (this)
                    {
                        node.ApplyChanges(SystemContext);
                    }
                }

                if (existing)
                    log.Debug("[{0}]/{1}/{2} : {3} -> {4}", serialId, type, field, old_value, value);
            }
        }

        /// <summary>
        /// Refreshes a controller from a live IController. On first sight it creates the folder and
        /// every fixed variable; afterwards it updates those variables in place. It then reloads
        /// settings and cycle data from the cache without applying each one, and publishes
        /// everything with a single ApplyChanges on the controller root.
        /// </summary>
        public async Task UpdateControllerAsync(IController controller)
        {
            var add = false;
            ControllerOpcUaModel model;

            // The check and the insert happen under one lock, so two concurrent first updates for
            // the same serial cannot both add it.
            lock (m_Controllers)
            {
                if (!m_Controllers.ContainsKey(controller.SerialId))
                {
                    lock (this)
                    {
                        model = AddNewController(controller.SerialId, controller.DisplayId);
                    }

                    add = true;
                }
                else
                {
                    model = m_Controllers[controller.SerialId];
                }
            }

            // Update controller data
            lock (model)
            {
                if (add) // First time creation
                {
                    lock (this)
                    {
                        foreach (var field in Fields)
                        {
                            // Nodes are registered one by one here, while the CreateNodes path
                            // registers only the folder.
                            AddNode(field.AddVariable(model, controller));
                        }
                    }
                }
                else
                {
                    foreach(var field in Fields)
                    {
                        field.UpdateVariable(model, controller, log);
                    }
                }
            }

            // Update settings
            var settings = await cache.GetFieldDictionary(controller.SerialId, "Settings").ConfigureAwait(false);
            lock (model)
            {
                foreach (var kv in settings)
                {
                    UpdateControllerData("Settings", model.Settings, model.SettingsRoot,
                            controller.SerialId, kv.Key, (float)kv.Value, null);
                }
            }

            var cycleData = await cache.GetFieldDictionary(controller.SerialId, "LastCycleData").ConfigureAwait(false);
            lock (model)
            {
                foreach (var kv in cycleData)
                {
                    UpdateControllerData("LastCycleData", model.LastCycleData, model.CycleDataRoot,
                            controller.SerialId, kv.Key, (float)kv.Value,
                            (CycleDataDescriptions.ContainsKey(kv.Key) ? CycleDataDescriptions[kv.Key] : null));
                }
            }

            lock (this)
            {
                // The second argument is true so that changes in the subfolders are applied along
                // with the root.
                model.Root.ApplyChanges(SystemContext, true);
            }
        }

        #endregion

        #region static

        /// <summary>
        /// Maps the controller's HMI language to the tag published in the Language field; Unknown
        /// is published as an empty string.
        /// </summary>
        private static readonly IReadOnlyDictionary<Languages, string> LanguageMapping =
            new Dictionary<Languages, string>()
        {
            { Languages.Unknown, "" },
            { Languages.EN, "en-us" },
            { Languages.B5, "zh-tw" },
            { Languages.GB, "zh-cn" },
            { Languages.FR, "fr" },
            { Languages.DE, "de" },
            { Languages.IT, "it" },
            { Languages.ES, "es" },
            { Languages.PT, "pt" },
            { Languages.JA, "ja" }
        };

        /// <summary>
        /// Human-readable names for known cycle-data fields, with keys matched ignoring case.
        /// Fields not listed here keep their raw key as the node name.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> CycleDataDescriptions =
            new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
        {
            {"Z_QDGODCNT", "Cycle count (good part)"},
            {"Z_QDCYCTIM", "Total cycle time (sec)"},
            {"Z_QDINJTIM", "Injection time (sec)" },
            {"Z_QDPLSTIM", "Plasticizing time (sec)" },
            {"Z_QDINJENDPOS", "Injection end position (mm)" },
            {"Z_QDPLSENDPOS", "Plasticizing end position (mm)" },
            {"Z_QDFLAG", "Quality flag" },
            {"Z_QDPRDCNT", "Max. production quantity"},
            {"Z_QDCOLTIM", "Cooling time (sec)"},
            {"Z_QDMLDOPNTIM", "Clamp opening time (sec)"},
            {"Z_QDMLDCLSTIM", "Clamp closing time (sec)" },
            {"Z_QDVPPOS", "V/P switch-over position (mm)"},
            {"Z_QDMLDOPNENDPOS", "Clamp open position (sec)" },
            {"Z_QDMAXINJSPD", "Max. injection speed (mm/s)" },
            {"Z_QDMAXPLSRPM", "Max. Plasticizing speed (rpm)"},
            {"Z_QDNOZTEMP", "Nozzle temperature (°C)"},
            {"Z_QDTEMPZ01", "Barrel zone #1 temperature (°C)"},
            {"Z_QDTEMPZ02", "Barrel zone #2 temperature (°C)"},
            {"Z_QDTEMPZ03", "Barrel zone #3 temperature (°C)"},
            {"Z_QDTEMPZ04", "Barrel zone #4 temperature (°C)"},
            {"Z_QDTEMPZ05", "Barrel zone #5 temperature (°C)"},
            {"Z_QDTEMPZ06", "Barrel zone #6 temperature (°C)"},
            {"Z_QDBCKPRS", "Back pressure"},
            {"Z_QDHLDTIM", "Holding time (sec)"},

            {"Z_QDCPT01", "Hot-runner zone #1 temperature (°C)"},
            {"Z_QDCPT02", "Hot-runner zone #2 temperature (°C)"},
            {"Z_QDCPT03", "Hot-runner zone #3 temperature (°C)"},
            {"Z_QDCPT04", "Hot-runner zone #4 temperature (°C)"},
            {"Z_QDCPT05", "Hot-runner zone #5 temperature (°C)"},
            {"Z_QDCPT06", "Hot-runner zone #6 temperature (°C)"},
            {"Z_QDCPT07", "Hot-runner zone #7 temperature (°C)"},
            {"Z_QDCPT08", "Hot-runner zone #8 temperature (°C)"},
            {"Z_QDCPT09", "Hot-runner zone #9 temperature (°C)"},
            {"Z_QDCPT10", "Hot-runner zone #10 temperature (°C)"},
            {"Z_QDCPT11", "Hot-runner zone #11 temperature (°C)"},
            {"Z_QDCPT12", "Hot-runner zone #12 temperature (°C)"},
            {"Z_QDCPT13", "Hot-runner zone #13 temperature (°C)"},
            {"Z_QDCPT14", "Hot-runner zone #14 temperature (°C)"},
            {"Z_QDCPT15", "Hot-runner zone #15 temperature (°C)"},
            {"Z_QDCPT16", "Hot-runner zone #16 temperature (°C)"},
            {"Z_QDCPT17", "Hot-runner zone #17 temperature (°C)"},
            {"Z_QDCPT18", "Hot-runner zone #18 temperature (°C)"},
            {"Z_QDCPT19", "Hot-runner zone #19 temperature (°C)"},
            {"Z_QDCPT20", "Hot-runner zone #20 temperature (°C)"},
            {"Z_QDCPT21", "Hot-runner zone #21 temperature (°C)"},
            {"Z_QDCPT22", "Hot-runner zone #22 temperature (°C)"},
            {"Z_QDCPT23", "Hot-runner zone #23 temperature (°C)"},
            {"Z_QDCPT24", "Hot-runner zone #24 temperature (°C)"},
            {"Z_QDCPT25", "Hot-runner zone #25 temperature (°C)"},
            {"Z_QDCPT26", "Hot-runner zone #26 temperature (°C)"},
            {"Z_QDCPT27", "Hot-runner zone #27 temperature (°C)"},
            {"Z_QDCPT28", "Hot-runner zone #28 temperature (°C)"},
            {"Z_QDCPT29", "Hot-runner zone #29 temperature (°C)"},
            {"Z_QDCPT30", "Hot-runner zone #30 temperature (°C)"},
            {"Z_QDCPT31", "Hot-runner zone #31 temperature (°C)"},
            {"Z_QDCPT32", "Hot-runner zone #32 temperature (°C)"},
            {"Z_QDCPT33", "Hot-runner zone #33 temperature (°C)"},
            {"Z_QDCPT34", "Hot-runner zone #34 temperature (°C)"},
            {"Z_QDCPT35", "Hot-runner zone #35 temperature (°C)"},
            {"Z_QDCPT36", "Hot-runner zone #36 temperature (°C)"},
            {"Z_QDCPT37", "Hot-runner zone #37 temperature (°C)"},
            {"Z_QDCPT38", "Hot-runner zone #38 temperature (°C)"},
            {"Z_QDCPT39", "Hot-runner zone #39 temperature (°C)"},
            {"Z_QDCPT40", "Hot-runner zone #40 temperature (°C)"},
        };

        #endregion
    }
}
