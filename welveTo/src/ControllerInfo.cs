/*
 * Holds a read-only snapshot of a controller's identity, modes, connection details and job-card
 * state behind the IController interface. One constructor copies every value from a live
 * IController once, so later changes on that source are not seen. The other builds an offline
 * entry from a stored iChen.Persistence.Server.Controller record. The members that would need a
 * live connection (LastCycleData, Settings, Initialize, Disconnect) throw NotSupportedException,
 * so callers can read this object but not drive it.
 */
using iChen.OpenProtocol;
using welveTo.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace welveTo
{
    public class ControllerInfo : IController
    {
        public CONTROLLERTYPE ControllerType { get; }
        public OPMODE OpMode { get; }
        public JOBMODE JobMode { get; }
        public uint SerialId { get; }
        public string DisplayId { get; }
        public string Model { get; }
        public System.Version Version { get; }
        public string Firmware { get; }
        public string ProgramId { get; }
        public string MoldName { get; }
        public uint OperatorId { get; }
        public string IP { get; }
        public int Port { get; }
        public DateTime LastConnectionTime { get; }
        public uint SessionId { get; }
        public TimeSpan TimeZoneOffset { get; }
        public string OrgId { get; }
        public bool IsUnderJobCardControl { get; }
        public string JobCardId { get; }
        public Languages OP_Language { get; }
        public OpModes OP_Opmode { get; }
        public JobModes OP_Jobmode { get; }
        public ControllerTypes OP_ControllerType { get; }

        /// <summary>
        /// Cycle data and settings are not captured in the snapshot, so reading either property
        /// throws.
        /// </summary>
        public IReadOnlyDictionary<string, double> LastCycleData => throw new NotSupportedException();

        public IReadOnlyDictionary<string, double> Settings => throw new NotSupportedException();

        public ControllerInfo(IController controller)
        {
            ControllerType = controller.ControllerType;
            OpMode = controller.OpMode;
            JobMode = controller.JobMode;
            SerialId = controller.SerialId;
            DisplayId = controller.DisplayId;
            Model = controller.Model;
            Version = controller.Version;
            Firmware = controller.Firmware;
            ProgramId = controller.ProgramId;
            MoldName = controller.MoldName;
            OperatorId = controller.OperatorId;
            IP = controller.IP;
            Port = controller.Port;
            LastConnectionTime = controller.LastConnectionTime;
            SessionId = controller.SessionId;
            TimeZoneOffset = controller.TimeZoneOffset;
            OrgId = controller.OrgId;
            IsUnderJobCardControl = controller.IsUnderJobCardControl;
            JobCardId = controller.JobCardId;
            OP_Language = controller.OP_Language;
            OP_Opmode = controller.OP_Opmode;
            OP_Jobmode = controller.OP_Jobmode;
            OP_ControllerType = controller.OP_ControllerType;
        }

        /// <summary>
        /// Builds an entry for a controller known only from storage. Both mode pairs are set to
        /// offline, and the session, operator, mold and job card values are cleared. ControllerType
        /// is not assigned here and keeps its default, while OP_ControllerType takes the stored
        /// Type.
        /// </summary>
        public ControllerInfo(iChen.Persistence.Server.Controller controller)
        {
            OpMode = OPMODE.OFFLINE;
            JobMode = JOBMODE.OFFLINE;
            SerialId = (uint)controller.ID;
            DisplayId = controller.Name;
            Model = controller.Model;
            // new System.Version throws if the stored string is not a valid version such as
            // "1.2.3".
            Version = new System.Version(controller.Version);
            MoldName = null;
            OperatorId = 0;
            int portIdx = controller.IP.IndexOf(':');
            IP = portIdx < 0 ? controller.IP : controller.IP.Substring(0, portIdx);
            Port = portIdx < 0 ? 0 : int.Parse(controller.IP.Substring(portIdx + 1));
            // Uses the last modification time, falling back to the creation time when Modified is
            // null.
            LastConnectionTime = controller.Modified.GetValueOrDefault(controller.Created);
            SessionId = 0;
            // Takes the current offset of the machine running this code, not one from the stored
            // record.
            TimeZoneOffset = DateTimeOffset.Now.Offset;
            OrgId = controller.OrgId;
            IsUnderJobCardControl = false;
            JobCardId = null;
            OP_Language = Languages.Unknown;
            OP_Opmode = OpModes.Offline;
            OP_Jobmode = JobModes.Offline;
            OP_ControllerType = controller.Type;
        }

        public void Initialize() => throw new NotSupportedException();

        public Task Disconnect() => throw new NotSupportedException();
    }
}
