// Stand-in for the protocol library, which can't be had: the protocol enums. welveTo spells some
// members several ways; each such spelling is an alias of one member (same value), so maps keyed
// by one spelling find values stored under another.
using System;

namespace iChen.OpenProtocol
{
    /// <summary>HMI language of a controller. Names are also read as keys of the job-modes file.</summary>
    public enum Languages
    {
        Unknown = 0, NULL = Unknown,
        EN = 1, en = EN,
        B5 = 2, TC = B5,
        GB = 3, CN = GB,
        FR = 4, DE = 5, IT = 6, ES = 7, PT = 8,
        JA = 9, JP = JA
    }

    public enum OpModes
    {
        Unknown = 0, NULL = Unknown,
        Auto = 1, SemiAuto = 2, Manual = 3, Others = 4,
        Offline = 5, OFFLINE = Offline
    }

    /// <summary>Job modes; ID01..ID15 are 1..15 (welveTo indexes its job-mode list with them).</summary>
    public enum JobModes
    {
        NULL = 0,
        ID01 = 1, ID02, ID03, ID04, ID05, ID06, ID07, ID08, ID09, ID10, ID11, ID12, ID13, ID14, ID15,
        Offline = 16, LOG_OFF = Offline
    }

    public enum ControllerTypes
    {
        Unknown = 0, NULL = Unknown,
        Ai_01 = 1, Ai_02, Ai_11, Ai_12, CPC_60, MPC_60, CDC2K, CDC3000, NewAge, CBmold_300, CBmold_800, SPS3300
    }

    /// <summary>
    /// What a terminal receives and may do. Each message kind is one bit; the *Jobs members are
    /// the presets given to the default users (names kept as welveTo spells them).
    /// </summary>
    [Flags]
    public enum Filters
    {
        None = 0,
        ControllersList = 1,
        CycleData = 2,
        MoldsData = 4,
        Actions = 8, ReportControllerAction = Actions,
        Alarms = 16,
        Audits = 32,
        JobCardsList = 64,
        OperatorsList = 128,

        NoJobs = None,
        // Monitoring: status, cycles and alarms.
        BasicJobs = ControllersList | CycleData | Alarms,
        // Sending mold data and job cards to machines.
        DownloadabeJobs = MoldsData | JobCardsList,
        BasicAndSpecialJobs = BasicJobs | Audits,
        BasicAndDownloadbaleJobs = BasicJobs | DownloadabeJobs,
        // Control: controller actions and operator log-in.
        BasicAndControlJobs = BasicJobs | Actions | OperatorsList,
        BasicAndDownloadbaleAndControlJobs = BasicAndDownloadbaleJobs | BasicAndControlJobs,
        AllJobs = ControllersList | CycleData | MoldsData | Actions | Alarms | Audits | JobCardsList | OperatorsList
    }
}
