/*
 * Declares a header whose fields can be read and set as typed values: identifiers, counter, CRC,
 * session and sender data, the two timestamps as DateTime, and the four arguments and the body as
 * byte arrays. SetMessageTime takes a time-zone offset, an optional time and two flags for the
 * send and event times.
 */
using System;
using System.Net;

using Utils;

namespace welveTo {
    public interface IMsgHeader {
        byte[] Arg1 { get; set; }
        byte[] Arg2 { get; set; }
        byte[] Arg3 { get; set; }
        byte[] Arg4 { get; set; }
        byte[] ByteData { get; set; }
        ushort CommandID { get; set; }
        byte ControllerType { get; set; }
        ulong Counter { get; set; }
        ushort CRC { get; set; }
        DateTime EventTime { get; set; }
        ushort MagicNum { get; set; }
        uint MsgLen { get; set; }
        byte Offset { get; set; }
        sbyte Priority { get; set; }
        ushort PwdID { get; set; }
        uint SenderID { get; set; }
        IPAddress SenderIP { get; set; }
        DateTime SendTime { get; set; }
        uint SessionID { get; set; }
        Version Version { get; set; }
        /// <summary>
        /// With its defaults a caller may pass only the offset; time is then
        /// default(DateTimeOffset) and both flags are true.
        /// </summary>
        void SetMessageTime(TimeSpan timeZoneOffset, DateTimeOffset time = default(DateTimeOffset), bool sendTime = true, bool eventTime = true);
    }
}
