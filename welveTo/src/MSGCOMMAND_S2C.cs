/*
 * Lists command IDs counted up from 0x4000, the second quarter of the range that the header's
 * ushort CommandID can hold.
 */
using Utils;

using static Utils.Util;

namespace welveTo {
    public enum MSGCOMMAND_S2C {
        JOIN_REPLY      = 0x4000,
        ALIVE,
        VARIABLELIST,
        ALARMLIST,
        PWDLEVEL_REPLY,
        /// <summary>
        /// MOLDDATA and SETUPDATA also exist in MSGCOMMAND_C2S as 6 and 9; here they are 0x4005 and
        /// 0x4006, so the two enums cannot be swapped by name.
        /// </summary>
        MOLDDATA,
        SETUPDATA,
        STATUS_REQ,
        TIMESYNC,

        MOLDDATALIST_REPLY,

        SETUPDATALIST_REPLY,

        SYSTEM_MSG,
        CHANGEMODE_REQ,
        CHECK_SETUPDATA_REPLY,
        MOLD_SUMMARY_INFO_REQ,
        COUNTABLEFLAG_CHANGE,
        FORCE_LOGOUT_REQ,
        JOBMODE_LIST_REPLY,
        JOBCARD_LIST_REPLY,
        JOBCARD_REPLY,
        CHANGEVARIABLE,
        CONVERT_PARAM_REPLY,
        MOLDDATA_REPLY,
        USERDATA_REPLY,
        VARIABLE_READ,
        VARIABLE_WRITE,
        MSG_REPLY,
        INTERNAL_MOLD_DATA_REQ,
        WRITE_INTERNAL_MOLD_DATA,
        PARTSDATA_REPLY,
    }
}
