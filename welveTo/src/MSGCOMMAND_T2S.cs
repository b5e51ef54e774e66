/*
 * Lists command IDs counted up from 0x8000, the third quarter of the 16-bit range.
 */
using Utils;
using System.Net.Sockets;
using iChen.OpenProtocol;
using static Utils.Util;
using Newtonsoft.Json;
using System.Timers;

namespace welveTo {
    public enum MSGCOMMAND_T2S {
        JOIN            = 0x8000,
        ALIVE,
        CONTROLLERPOOL_REQ,
        VARIABLELIST_POOLING_START,
        VARIABLELIST_POOLING_STOP,
        VARIABLELIST_POOLING_REQ,
        PWDLEVEL_REQ,

        CONTROLLER_VARIABLE_UPDATE,
        CONTROLLER_VARIABLE_REQ,
        CONTROLLER_FORM_VT_REQ,
        VARIABLETABLE_REQ,
        CONTROLLER_DISPLAYID_CHANGE,
        CONTROLLER_MSG_ALERT,

        PREFERENCE_REQ,
        PREFERENCE_UPDATE,

        CONTROLLER_CHANGEMODE_REQ,
        MOLD_SUMMARY_INFO_REQ,
        FORCE_LOGOUT_REQ,
        SHUTDOWN,

        CHANGE_LANG,

        /// <summary>
        /// Counting from JOIN puts CHANGE_LANG at 0x8013, so this explicit 0x8014 equals the next
        /// value anyway; adding a member above it would give two names 0x8014, which the compiler
        /// allows silently.
        /// </summary>
        CONTROLLER_LOCALPW_REQ = 0x8014,
        CONTROLLER_PASSWORD_REPLY,
        CONTROLLER_JOBCARDLIST_REPLY,
    }
}
