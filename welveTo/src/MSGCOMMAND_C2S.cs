/*
 * Lists command IDs counted up from 0 in the lowest quarter of the 16-bit range; the other command
 * enums start at 0x4000, 0x8000 and 0xC000, so the top two bits of an ID tell the four sets apart.
 */
using Utils;

using static Utils.Util;

namespace welveTo {
    public enum MSGCOMMAND_C2S {
        /// <summary>
        /// Only JOIN has an explicit value, so inserting or reordering members shifts every later
        /// one; INTERNAL_MOLD_DATA_REPLY is currently 36.
        /// </summary>
        JOIN = 0,
        ALIVE,
        VARIABLECHANGED,
        ALARMRAISED,
        SHUTDOWN,
        PWDLEVEL_REQ,

        MOLDDATA,
        MOLDDATALIST_REQ,
        MOLDDATA_REQ,

        SETUPDATA,
        SETUPDATALIST_REQ,
        SETUPDATA_REQ,

        AUDIT_TRAIL,
        STATUS_REPLY,
        CYCLE_DATA,
        CHECK_SETUPDATA,
        OPMODE_CHANGE,
        JOBMODE_CHANGE,
        MOLD_SUMMARY_INFO_REPLY,
        FORCE_LOGOUT_REPLY,
        SYSTEM_MSG_REPLY,
        JOBMODE_LIST_REQ,
        LANGUAGE_UPDATE,
        JOBCARD_LIST_REQ,
        JOBCARD_REQ,
        MOLD_REQ,
        ACTION_CHANGE,
        CONVERT_PARAM,
        WARNINGRAISED,
        PWDLEVEL_REQ_HID,
        USERDATA_REQ,
        JOBCARD_CHANGE,
        VARIABLE_READ_REPLY,
        VARIABLE_WRITE_REPLY,
        MSG_REPLY,
        RT_TEMP,
        INTERNAL_MOLD_DATA_REPLY,
    }
}
