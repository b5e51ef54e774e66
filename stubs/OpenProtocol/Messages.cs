// Stand-in for the protocol library, which can't be had: the message classes, with the
// constructors and properties welveTo uses. Terminal-sent ones (Join, RequestControllersList,
// RequestMoldData, ReadMoldData, JobCardsList, OperatorInfo, Alive) are built by
// Message.ParseJSON; the others are built by the server. Dictionaries are copied when given.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace iChen.OpenProtocol
{
    public class AliveMessage : Message
    {
        public AliveMessage() : base(0) { }
    }

    public class JoinMessage : Message
    {
        private JoinMessage() { }
        public JoinMessage(string orgId, string password, Filters filter, long sequence, int priority = 0) : base(sequence, priority) {
            OrgId = orgId;
            Password = password;
            Filter = filter;
        }

        /// <summary>May be null (the default organisation is used).</summary>
        public string OrgId { get; private set; }
        public string Password { get; private set; }
        /// <summary>What the terminal asks for; the session gets this and the user's filters.</summary>
        public Filters Filter { get; private set; }
    }

    public class RequestControllersListMessage : Message
    {
        private RequestControllersListMessage() { }
        public RequestControllersListMessage(long sequence, int priority = 0) : base(sequence, priority) { }
    }

    public class RequestMoldDataMessage : Message
    {
        private RequestMoldDataMessage() { }
        public RequestMoldDataMessage(uint controllerId, long sequence, int priority = 0) : base(sequence, priority) {
            ControllerId = controllerId;
        }

        public uint ControllerId { get; private set; }
    }

    public class ReadMoldDataMessage : Message
    {
        private ReadMoldDataMessage() { }
        public ReadMoldDataMessage(uint controllerId, string field, long sequence, int priority = 0) : base(sequence, priority) {
            ControllerId = controllerId;
            Field = field;
        }

        public uint ControllerId { get; private set; }
        public string Field { get; private set; }
    }

    public class JobCardsListMessage : Message
    {
        private JobCardsListMessage() { }
        public JobCardsListMessage(uint controllerId, IEnumerable<KeyValuePair<string, JobCard>> data, long sequence, int priority = 0) : base(sequence, priority) {
            ControllerId = controllerId;
            Data = Copy(data ?? Enumerable.Empty<KeyValuePair<string, JobCard>>());
        }

        public uint ControllerId { get; private set; }
        /// <summary>Job cards by id.</summary>
        public IReadOnlyDictionary<string, JobCard> Data { get; private set; }
    }

    public class OperatorInfoMessage : Message
    {
        private OperatorInfoMessage() { }
        public OperatorInfoMessage(uint controllerId, uint operatorId, string name, string password, byte level, long sequence, int priority = 0) : base(sequence, priority) {
            ControllerId = controllerId;
            OperatorId = operatorId;
            Name = name;
            Password = password;
            Level = level;
        }

        public uint ControllerId { get; private set; }
        public uint OperatorId { get; private set; }
        public string Name { get; private set; }
        public string Password { get; private set; }
        public byte Level { get; private set; }
    }

    public class JoinResponseMessage : Message
    {
        private JoinResponseMessage() { }
        public JoinResponseMessage(uint result, byte level, string text, int priority) : base(priority) {
            Result = result;
            Level = level;
            Text = text;
        }

        /// <summary>101 after a Join, 99 when the password is wrong or a second connection is refused.</summary>
        public uint Result { get; private set; }
        public byte Level { get; private set; }
        public string Text { get; private set; }
    }

    public class ControllersListMessage : Message
    {
        private ControllersListMessage() { }
        public ControllersListMessage(IEnumerable<Controller> controllers, int priority) : base(priority) {
            Data = (controllers ?? Enumerable.Empty<Controller>()).ToList().AsReadOnly();
        }

        public IReadOnlyList<Controller> Data { get; private set; }
    }

    public class MoldDataValueMessage : Message
    {
        private MoldDataValueMessage() { }
        public MoldDataValueMessage(uint controllerId, string field, double value, int priority) : base(priority) {
            ControllerId = controllerId;
            Field = field;
            Value = value;
        }

        public uint ControllerId { get; private set; }
        public string Field { get; private set; }
        public double Value { get; private set; }
    }

    /// <summary>
    /// One change of a controller. Exactly one facet is set: IsDisconnected, Alarm, Audit (with
    /// OperatorId), Controller, OperatorId, OpMode, JobMode, or JobCardId/MoldId. Alarm and Audit
    /// have a null Key unless the message is of that kind.
    /// </summary>
    public class ControllerStatusMessage : Message
    {
        private ControllerStatusMessage() { }
        private ControllerStatusMessage(uint controllerId, DateTime time, int priority) : base(priority) {
            ControllerId = controllerId;
            // default(DateTime) means "now".
            Time = (time == default(DateTime)) ? DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Unspecified) : time;
        }

        public ControllerStatusMessage(uint controllerId, bool isDisconnected, DateTime time, int priority) : this(controllerId, time, priority) {
            IsDisconnected = isDisconnected;
        }

        public ControllerStatusMessage(uint controllerId, string alarm, bool alarmState, DateTime time, int priority) : this(controllerId, time, priority) {
            Alarm = new KeyValuePair<string, bool>(alarm, alarmState);
        }

        public ControllerStatusMessage(uint controllerId, string variable, double newValue, uint operatorId, DateTime time, int priority) : this(controllerId, time, priority) {
            Audit = new KeyValuePair<string, double>(variable, newValue);
            OperatorId = operatorId;
        }

        public ControllerStatusMessage(Controller controller, int priority) : this(controller?.ControllerId ?? 0, default(DateTime), priority) {
            Controller = controller;
        }

        public ControllerStatusMessage(uint controllerId, uint operatorId, DateTime time, int priority) : this(controllerId, time, priority) {
            OperatorId = operatorId;
        }

        public ControllerStatusMessage(uint controllerId, OpModes opMode, DateTime time, int priority) : this(controllerId, time, priority) {
            OpMode = opMode;
        }

        public ControllerStatusMessage(uint controllerId, JobModes jobMode, DateTime time, int priority) : this(controllerId, time, priority) {
            JobMode = jobMode;
        }

        public ControllerStatusMessage(uint controllerId, string jobCardId, string moldId, DateTime time, int priority) : this(controllerId, time, priority) {
            JobCardId = jobCardId;
            MoldId = moldId;
        }

        public uint ControllerId { get; private set; }
        public DateTime Time { get; private set; }
        public bool IsDisconnected { get; private set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public KeyValuePair<string, bool> Alarm { get; private set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public KeyValuePair<string, double> Audit { get; private set; }
        public uint? OperatorId { get; private set; }
        public OpModes? OpMode { get; private set; }
        public JobModes? JobMode { get; private set; }
        public string JobCardId { get; private set; }
        public string MoldId { get; private set; }
        public Controller Controller { get; private set; }
    }

    /// <summary>Values of one controller with its job card, mold and operator: CycleData and MoldData.</summary>
    public abstract class ControllerDataMessage : Message
    {
        protected ControllerDataMessage() { }
        protected ControllerDataMessage(uint controllerId, string jobCardId, string moldId, uint operatorId,
            IEnumerable<KeyValuePair<string, double>> data, DateTime time, int priority) : base(priority) {
            ControllerId = controllerId;
            JobCardId = jobCardId;
            MoldId = moldId;
            OperatorId = operatorId;
            Data = Copy(data, StringComparer.OrdinalIgnoreCase);
            Time = time;
        }

        public uint ControllerId { get; private set; }
        public string JobCardId { get; private set; }
        public string MoldId { get; private set; }
        public uint OperatorId { get; private set; }
        public IReadOnlyDictionary<string, double> Data { get; private set; }
        public DateTime Time { get; private set; }
    }

    public class CycleDataMessage : ControllerDataMessage
    {
        private CycleDataMessage() { }
        public CycleDataMessage(uint controllerId, string jobCardId, string moldId, uint operatorId,
            IEnumerable<KeyValuePair<string, double>> data, DateTime time, int priority)
            : base(controllerId, jobCardId, moldId, operatorId, data, time, priority) { }
    }

    public class MoldDataMessage : ControllerDataMessage
    {
        private MoldDataMessage() { }
        public MoldDataMessage(uint controllerId, string jobCardId, string moldId, uint operatorId,
            IEnumerable<KeyValuePair<string, double>> data, DateTime time, int priority)
            : base(controllerId, jobCardId, moldId, operatorId, data, time, priority) { }
    }

    /// <summary>Asks the terminal who the operator with this password is.</summary>
    public class LoginOperatorMessage : Message
    {
        private LoginOperatorMessage() { }
        public LoginOperatorMessage(uint controllerId, string password, int priority) : base(priority) {
            ControllerId = controllerId;
            Password = password;
        }

        public uint ControllerId { get; private set; }
        public string Password { get; private set; }
    }

    public class RequestJobCardsListMessage : Message
    {
        private RequestJobCardsListMessage() { }
        public RequestJobCardsListMessage(uint controllerId, int priority) : base(priority) {
            ControllerId = controllerId;
        }

        public uint ControllerId { get; private set; }
    }

    public class ControllerActionMessage : Message
    {
        private ControllerActionMessage() { }
        public ControllerActionMessage(uint controllerId, uint actionId, DateTime time, int priority) : base(priority) {
            ControllerId = controllerId;
            ActionId = actionId;
            Time = time;
        }

        public uint ControllerId { get; private set; }
        public uint ActionId { get; private set; }
        public DateTime Time { get; private set; }
    }
}
