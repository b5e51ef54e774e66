/*
 * Lists command IDs from 0xC000 upward, the top quarter of the 16-bit range, in two blocks each
 * pinned by an explicit start value.
 */
using Utils;

using static Utils.Util;

namespace welveTo {
    public enum MSGCOMMAND_S2T {
        JOIN_REPLY      = 0xC000,
        ALIVE,
        CONTROLLERPOOL_REPLY,
        VARIABLELIST_POOLING_REPLY,
        PWDLEVEL_REPLY,
        CONTROLLER_VARIABLE_UPDATE_ACK,
        CONTROLLER_CYCLE_DATA,
        CONTROLLER_VARIABLE_UPDATE,
        CONTROLLER_VARIABLE_REPLY,
        CONTROLLER_JOIN,
        CONTROLLER_DISJOIN,
        CONTROLLER_ALARMRAISED,
        CONTROLLER_STATUSCHANGE,
        CONTROLLER_FORM_VT_REPLY,
        VARIABLETABLE_REPLY,
        CONTROLLER_DISPLAYID_CHANGE,
        PREFERENCE_REPLY,
        MOLD_SUMMARY_INFO_REPLY,
        SYSTEM_MSG,
        JOBMODE_COUNTABLE_MASK,
        CONTROLLER_MOLD_CHANGE,
        CONTROLLER_DBVARIABLE_UPDATE,
        SUMMARYINFO_AUDITTRAIL,
        CONTROLLER_PWD_CHANGE,
        CONTROLLER_ACTION_CHANGE,
        CONTROLLER_WARNINGRAISED,

        /// <summary>
        /// The explicit 0xC020 leaves 0xC01A to 0xC01F free after CONTROLLER_WARNINGRAISED at
        /// 0xC019, so up to six members can be added above without moving this block; a seventh
        /// would reuse 0xC020, which C# accepts without error.
        /// </summary>
        ACCESS_DENIED   = 0xC020,
        CONTROLLER_LOCALPW_REPLY,
        ERROR_MSG,
    }
}
