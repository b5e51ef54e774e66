// Stand-in for the protocol library, which can't be had: the message base with its JSON form
// (Newtonsoft), and the Controller and JobCard records carried by messages.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace iChen.OpenProtocol
{
    /// <summary>
    /// Base of every message. The JSON is one object with camel-case names whose "type" field is
    /// the TypeName (class name less "Message"); nulls are left out. Messages don't change after
    /// construction, so one instance can be serialised by several threads.
    /// </summary>
    public abstract class Message
    {
        private static long s_LastSequence;

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings {
            ContractResolver = new PrivateSetterResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.None
        };
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(Settings);

        // TypeName -> concrete class, for every message class of this assembly.
        private static readonly IReadOnlyDictionary<string, Type> Types = typeof(Message).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(Message)) && !t.IsAbstract)
            .ToDictionary(t => NameOf(t), StringComparer.OrdinalIgnoreCase);

        /// <summary>For Newtonsoft, which fills the properties afterwards.</summary>
        protected Message() { }

        /// <summary>Server-built messages are numbered in the order they are made.</summary>
        protected Message(int priority) : this(Interlocked.Increment(ref s_LastSequence), priority) { }

        protected Message(long sequence, int priority) {
            Sequence = sequence;
            Priority = priority;
        }

        [JsonProperty("type", Order = -2)]
        public string TypeName => NameOf(GetType());

        /// <summary>Smaller is more urgent (-20 highest ... 20 lowest); 0 when the JSON has none.</summary>
        public int Priority { get; private set; }

        public long Sequence { get; private set; }

        public string ToJSON() => JsonConvert.SerializeObject(this, Settings);

        /// <summary>Builds the message class named by the "type" field; throws on bad JSON or an unknown type.</summary>
        public static Message ParseJSON(string json) {
            if (json == null) throw new ArgumentNullException(nameof(json));

            JObject obj;
            using (var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None }) {
                obj = JObject.Load(reader);
                if (reader.Read()) throw new JsonReaderException("Unexpected text after the message.");
            }

            var name = obj.GetValue("type", StringComparison.OrdinalIgnoreCase) as JValue;
            if (!(name?.Value is string typeName) || !Types.TryGetValue(typeName, out var type))
                throw new JsonSerializationException($"Unknown message type [{name}].");

            return (Message)obj.ToObject(type, Serializer);
        }

        private static string NameOf(Type t) =>
            t.Name.EndsWith("Message", StringComparison.Ordinal) ? t.Name.Substring(0, t.Name.Length - 7) : t.Name;

        /// <summary>A copy of the given pairs (null stays null), so later changes to the source don't show.</summary>
        internal static IReadOnlyDictionary<TKey, TValue> Copy<TKey, TValue>(IEnumerable<KeyValuePair<TKey, TValue>> data, IEqualityComparer<TKey> comparer = null) {
            if (data == null) return null;
            var dict = new Dictionary<TKey, TValue>(comparer ?? EqualityComparer<TKey>.Default);
            foreach (var kv in data) dict[kv.Key] = kv.Value;
            return new ReadOnlyDictionary<TKey, TValue>(dict);
        }

        /// <summary>Lets Newtonsoft fill properties that have a private setter.</summary>
        private class PrivateSetterResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization) {
                var prop = base.CreateProperty(member, memberSerialization);
                if (!prop.Writable && member is PropertyInfo pi && pi.GetSetMethod(true) != null) prop.Writable = true;
                return prop;
            }
        }
    }

    /// <summary>A machine snapshot: the payload of ControllersList and of a full ControllerStatus.</summary>
    public class Controller
    {
        private Controller() { }

        public Controller(uint controllerId, ControllerTypes type, string version, string model, string ip,
            OpModes opMode, JobModes jobMode, string jobCardId, string displayName,
            IEnumerable<KeyValuePair<string, double>> lastCycleData, DateTime lastConnectionTime,
            uint operatorId, string moldId) {
            ControllerId = controllerId;
            ControllerType = type;
            Version = version;
            Model = model;
            IP = ip;
            OpMode = opMode;
            JobMode = jobMode;
            JobCardId = jobCardId;
            DisplayName = displayName;
            LastCycleData = Message.Copy(lastCycleData, StringComparer.OrdinalIgnoreCase);
            LastConnectionTime = lastConnectionTime;
            OperatorId = operatorId;
            MoldId = moldId;
        }

        /// <summary>The serial number.</summary>
        public uint ControllerId { get; private set; }
        public ControllerTypes ControllerType { get; private set; }
        public string Version { get; private set; }
        public string Model { get; private set; }
        /// <summary>"address:port", or the bare address.</summary>
        public string IP { get; private set; }
        public OpModes OpMode { get; private set; }
        public JobModes JobMode { get; private set; }
        public string JobCardId { get; private set; }
        public string DisplayName { get; private set; }
        public IReadOnlyDictionary<string, double> LastCycleData { get; private set; }
        public DateTime LastConnectionTime { get; private set; }
        public uint OperatorId { get; private set; }
        public string MoldId { get; private set; }
    }

    /// <summary>One job card of a JobCardsList.</summary>
    public class JobCard
    {
        private JobCard() { }

        public JobCard(string jobCardId, string moldId, int progress, int total) {
            JobCardId = jobCardId;
            MoldId = moldId;
            Progress = progress;
            Total = total;
        }

        public string JobCardId { get; private set; }
        public string MoldId { get; private set; }
        public int Progress { get; private set; }
        public int Total { get; private set; }
    }
}
