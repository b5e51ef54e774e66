// Stand-in for the data-store library, which can't be had: the rows DataStore reads and writes.
using iChen.OpenProtocol;
using System;

namespace iChen.Persistence.Server
{
    public class Controller
    {
        public int ID { get; set; }
        public string OrgId { get; set; }
        public string Name { get; set; }
        public ControllerTypes Type { get; set; }
        public string Version { get; set; }
        public string Model { get; set; }
        public string IP { get; set; }
        public bool IsEnabled { get; set; }
        /// <summary>Hours from UTC, or null to use the organization's.</summary>
        public double? TimeZoneOffset { get; set; }
        public DateTime Created { get; set; } = DateTime.Now;
        public DateTime? Modified { get; set; }
    }

    public class Mold
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int ControllerId { get; set; }
        public bool IsEnabled { get; set; }
        public Guid Guid { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Modified { get; set; }
    }

    public class MoldSetting
    {
        public int MoldId { get; set; }
        public int Offset { get; set; }
        public ushort RawData { get; set; }
    }

    public class User
    {
        public int ID { get; set; }
        public string OrgId { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        public Filters Filters { get; set; }
        public byte AccessLevel { get; set; }
        public bool IsEnabled { get; set; }
    }

    public class Organization
    {
        public string ID { get; set; }
        public bool RestrictMoldsToJobCards { get; set; }
        public double? TimeZoneOffset { get; set; }
    }
}
