/*
 * Fixes the binary layout of the message header: an enum gives each field's byte offset, and an
 * explicit-layout struct places one field at each offset, header fields first and four 32-bit
 * argument slots at the end.
 */
using System.Runtime.InteropServices;

using Utils;
using static Utils.Util;

namespace welveTo {

    /// <summary>
    /// Offsets are packed with no padding, so a field's width is the next offset minus its own: CRC
    /// at 6 up to Version at 8 gives 2 bytes, Counter at 28 up to CommandID at 36 gives 8.
    /// </summary>
    public enum MSGHEADER_FIELD_POS {
        // MsgHeader
        pos_MagicNum    = 0,
        pos_MsgLen      = 2,
        pos_CRC         = 6,
        pos_Version     = 8,
        pos_SenderID    = 12,
        pos_SenderIP    = 16,
        pos_EventTime   = 20,
        pos_SendTime    = 24,
        pos_Counter     = 28,
        pos_CommandID   = 36,
        pos_PwdID       = 38,
        pos_Priority    = 40,
        /// <summary>
        /// SessionID takes 4 bytes at 41, off any 4-byte boundary, followed by the one-byte
        /// ControllerType and Offset.
        /// </summary>
        pos_SessionID   = 41,
        pos_ControllerType = 45,
        pos_Offset      = 46,
        /// <summary>
        /// No struct field is placed at byte 47.
        /// </summary>
        pos_Reserved    = 47,

        // Message Body
        pos_Arg4        = 48,
        pos_Arg3        = 52,
        pos_Arg2        = 56,
        pos_Arg1        = 60,

        pos_End         = 64,
    }

    /// <summary>
    /// With explicit layout the declaration order below does not matter (EventTime is declared
    /// before SenderID but sits after it); changing a value in the enum moves its field.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct MSGHEADER_T {    // Total length 64 bytes

        // Common header part

        [FieldOffset((int)MSGHEADER_FIELD_POS.pos_MagicNum)]
        public ushort           MagicNum;

        [FieldOffset((int)MSGHEADER_FIELD_POS.pos_MsgLen)]
        public uint             MsgLen;

        [FieldOffset((int)MSGHEADER_FIELD_POS.pos_CRC)]
        public ushort           CRC;

        [FieldOffset((int)MSGHEADER_FIELD_POS.pos_Version)]
        public VERSION_T        Version;

        /// <summary>
        /// The timestamps are 4-byte uints here, while IMsgHeader exposes them as DateTime.
        /// </summary>
        [FieldOffset((int)MSGHEADER_FIELD_POS.pos_EventTime)]
        public uint             EventTime;

        [FieldOffset((int)MSGHEADER_FIELD_POS.pos_SendTime)]
        public uint             SendTime;

        [FieldOffset((int)MSGHEADER_FIELD_POS.pos_SenderID)]
        public uint             SenderID;

        [FieldOffset((int)MSGHEADER_FIELD_POS.pos_SenderIP)]
        public IP_T             SenderIP;

        [FieldOffset((int)MSGHEADER_FIELD_POS.pos_Counter)]
        public ulong            Counter;

        [FieldOffset((int)MSGHEADER_FIELD_POS.pos_CommandID)]
        public ushort           CommandID;

        [FieldOffset((int)MSGHEADER_FIELD_POS.pos_PwdID)]
        public ushort           PwdID;

        [FieldOffset((int)MSGHEADER_FIELD_POS.pos_Priority)]
        public sbyte            Priority;

        [FieldOffset((int)MSGHEADER_FIELD_POS.pos_SessionID)]
        public uint             SessionID;

        [FieldOffset((int)MSGHEADER_FIELD_POS.pos_ControllerType)]
        public byte             ControllerType;

        [FieldOffset((int)MSGHEADER_FIELD_POS.pos_Offset)]
        public byte             Offset;

        [FieldOffset((int)MSGHEADER_FIELD_POS.pos_Arg4)]
        public ARG32            Arg4;

        [FieldOffset((int)MSGHEADER_FIELD_POS.pos_Arg3)]
        public ARG32            Arg3;

        [FieldOffset((int)MSGHEADER_FIELD_POS.pos_Arg2)]
        public ARG32            Arg2;

        [FieldOffset((int)MSGHEADER_FIELD_POS.pos_Arg1)]
        public ARG32            Arg1;
    }
}
