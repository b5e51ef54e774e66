/*
 * Represents a 64-byte message header whose fields are kept in an MSGHEADER_T struct and
 * marshalled to and from a byte buffer. The properties read and write the struct directly, and the
 * buffer is updated only on demand. ByteData's getter serializes the struct into the buffer, while
 * the byte[] constructor and ByteData's setter load bytes and deserialize them into the struct.
 * Each header built by the logging-only constructor takes default values and the next value of a
 * process-wide counter, so no two of these headers get the same Counter.
 */
using iChen.OpenProtocol;
using System;
using System.Net;
using System.Runtime.InteropServices;
using Utils;

namespace welveTo
{
    public class MsgHeader : BaseDO, IMsgHeader
    {
        /// <summary>
        /// A smaller number means more urgent. Passed unchanged as the Priority of
        /// PriorityQueue&lt;T&gt;.Enqueue, -20 (HIGHEST) is dequeued before 0 (NORMAL) and 20
        /// (LOWEST).
        /// </summary>
        public static sbyte PRIORITY_LOWEST = 20;
        public static sbyte PRIORITY_LOW = 10;
        public static sbyte PRIORITY_NORMAL = 0;
        public static sbyte PRIORITY_HIGH = -10;
        public static sbyte PRIORITY_HIGHEST = -20;

        public static ushort DefaultMagicNum = 0x54D8;

        byte[] m_ByteData = new byte[64]; // if exception related to optimization appears, please declare its length directly.
        private MSGHEADER_T m_Msg;

        private static object syncRoot = new object();
        private static ulong msgCounter = 0x00000000;
        /// <summary>
        /// The lock means headers created on different threads never draw the same counter value.
        /// Because of the pre-increment, the first value is 1.
        /// </summary>
        private static ulong GenNewMsgCounter()
        {
            lock (syncRoot)
            {
                return ++msgCounter;
            }
        }

        public MsgHeader(ILogger log) : base(log)
        {
            MagicNum = DefaultMagicNum;
            MsgLen = 64;
            CRC = 0;
            Version = new Version(8, 8, 88);
            SendTime = DateTime.Now;
            EventTime = DateTime.Now;
            SenderID = 0;
            SenderIP = IPAddress.Parse("255.255.255.255");
            Counter = GenNewMsgCounter();
            CommandID = 0;
            PwdID = 0;
            Priority = PRIORITY_NORMAL;
            // Writes the defaults into m_ByteData so the buffer matches the struct from the start.
            SerializeByteData();
        }

        public MsgHeader(ILogger log, byte[] header) : base(log)
        {
            // The caller's array becomes the buffer itself rather than a copy, so later
            // serialization writes into that array.
            m_ByteData = header;
            DeserializeByteData();
        }

        // valid property
        public ushort MagicNum { get => m_Msg.MagicNum; set => m_Msg.MagicNum = value; }
        public ushort CRC { get => m_Msg.CRC; set => m_Msg.CRC = value; }
        public ulong Counter { get => m_Msg.Counter; set => m_Msg.Counter = value; }
        public uint MsgLen { get => m_Msg.MsgLen; set => m_Msg.MsgLen = value; }
        public Version Version
        {
            get => m_Msg.Version.GetVersionFromVERSION_T();
            // Major and Minor are cast to byte and Build to ushort. Revision is not stored.
            set { m_Msg.Version.Major = (byte)value.Major; m_Msg.Version.Minor = (byte)value.Minor; m_Msg.Version.Build = (ushort)value.Build; }
        }
        public DateTime EventTime
        {
            get => Util.GetDateTimeFromUInt32(m_Msg.EventTime, (uint)(Counter % 65535));
            set => m_Msg.EventTime = value.GetUInt32FromDateTime();
        }
        public DateTime SendTime
        {
            get => Util.GetDateTimeFromUInt32(m_Msg.SendTime, (uint)(Counter % 65535));
            set => m_Msg.SendTime = value.GetUInt32FromDateTime();
        }
        public uint SenderID { get => m_Msg.SenderID; set => m_Msg.SenderID = value; }
        public uint SessionID { get => m_Msg.SessionID; set => m_Msg.SessionID = value; }
        public byte ControllerType { get => m_Msg.ControllerType; set => m_Msg.ControllerType = value; }
        public byte Offset { get => m_Msg.Offset; set => m_Msg.Offset = value; }
        public IPAddress SenderIP
        {
            get
            {
                // The address is rebuilt by formatting the four stored octets in order and parsing
                // the result.
                var ips = string.Format("{0}.{1}.{2}.{3}", m_Msg.SenderIP.addr1, m_Msg.SenderIP.addr2, m_Msg.SenderIP.addr3, m_Msg.SenderIP.addr4);
                var ip = IPAddress.Parse(ips);
                return ip;
            }
            set
            {
                // Requires an IPv4 address. The text is split on dots into four octets, so an IPv6
                // value, whose text lacks four dot-separated numbers, throws, and so does null.
                var ips = value.ToString();
                var ipu = ips.Split('.');
                m_Msg.SenderIP.addr1 = Byte.Parse(ipu[0]);
                m_Msg.SenderIP.addr2 = Byte.Parse(ipu[1]);
                m_Msg.SenderIP.addr3 = Byte.Parse(ipu[2]);
                m_Msg.SenderIP.addr4 = Byte.Parse(ipu[3]);
            }
        }
        public ushort CommandID { get => m_Msg.CommandID; set => m_Msg.CommandID = value; }
        public ushort PwdID { get => m_Msg.PwdID; set => m_Msg.PwdID = value; }
        public sbyte Priority { get => m_Msg.Priority; set => m_Msg.Priority = value; }
        public byte[] Arg1
        {
            get
            {
                // Each getter refills and returns the same four-byte array. A reference the caller
                // keeps therefore changes on the next read, and writing into it does not change
                // the header; assign the property to change the bytes.
                m_Arg1Buffer[0] = m_Msg.Arg1.data1;
                m_Arg1Buffer[1] = m_Msg.Arg1.data2;
                m_Arg1Buffer[2] = m_Msg.Arg1.data3;
                m_Arg1Buffer[3] = m_Msg.Arg1.data4;
                return m_Arg1Buffer;
            }
            set
            {
                // Only the first four bytes of value are used, and an array shorter than four
                // throws IndexOutOfRangeException.
                m_Msg.Arg1.data1 = value[0];
                m_Msg.Arg1.data2 = value[1];
                m_Msg.Arg1.data3 = value[2];
                m_Msg.Arg1.data4 = value[3];
            }
        }
        public byte[] Arg2
        {
            get
            {
                m_Arg2Buffer[0] = m_Msg.Arg2.data1;
                m_Arg2Buffer[1] = m_Msg.Arg2.data2;
                m_Arg2Buffer[2] = m_Msg.Arg2.data3;
                m_Arg2Buffer[3] = m_Msg.Arg2.data4;
                return m_Arg2Buffer;
            }
            set
            {
                m_Msg.Arg2.data1 = value[0];
                m_Msg.Arg2.data2 = value[1];
                m_Msg.Arg2.data3 = value[2];
                m_Msg.Arg2.data4 = value[3];
            }
        }
        public byte[] Arg3
        {
            get
            {
                m_Arg3Buffer[0] = m_Msg.Arg3.data1;
                m_Arg3Buffer[1] = m_Msg.Arg3.data2;
                m_Arg3Buffer[2] = m_Msg.Arg3.data3;
                m_Arg3Buffer[3] = m_Msg.Arg3.data4;
                return m_Arg3Buffer;
            }
            set
            {
                m_Msg.Arg3.data1 = value[0];
                m_Msg.Arg3.data2 = value[1];
                m_Msg.Arg3.data3 = value[2];
                m_Msg.Arg3.data4 = value[3];
            }
        }
        public byte[] Arg4
        {
            get
            {
                m_Arg4Buffer[0] = m_Msg.Arg4.data1;
                m_Arg4Buffer[1] = m_Msg.Arg4.data2;
                m_Arg4Buffer[2] = m_Msg.Arg4.data3;
                m_Arg4Buffer[3] = m_Msg.Arg4.data4;
                return m_Arg4Buffer;
            }
            set
            {
                m_Msg.Arg4.data1 = value[0];
                m_Msg.Arg4.data2 = value[1];
                m_Msg.Arg4.data3 = value[2];
                m_Msg.Arg4.data4 = value[3];
            }
        }

        private readonly byte[] m_Arg1Buffer = new byte[4];
        private readonly byte[] m_Arg2Buffer = new byte[4];
        private readonly byte[] m_Arg3Buffer = new byte[4];
        private readonly byte[] m_Arg4Buffer = new byte[4];

        public byte[] ByteData
        {
            get
            {
                // Serializing on every read makes earlier property changes appear in the returned
                // bytes. The returned array is the live buffer, not a copy.
                SerializeByteData();
                return m_ByteData;
            }
            set
            {
                // On a length mismatch only the overlapping prefix is copied into the current
                // buffer and the rest is left as it was. For example, a 40-byte array replaces
                // bytes 0 to 39 and keeps 40 to 63. An array of exactly 64 bytes is adopted by
                // reference.
                if (value.Length != m_ByteData.Length)
                {
                    Console.WriteLine("Warning! Incoming byte array has unmatched length as required! ");
                    Array.Copy(value, 0, m_ByteData, 0, (value.Length < m_ByteData.Length) ? value.Length : m_ByteData.Length);
                }
                else
                    m_ByteData = value;
                DeserializeByteData();
            }
        }

        public void SetMessageTime(TimeSpan timeZoneOffset, DateTimeOffset time = default, bool sendTime = true, bool eventTime = true)
        {
            // default(DateTimeOffset) stands for "now", so that exact value cannot be passed as a
            // real time.
            if (time == default(DateTimeOffset)) time = DateTimeOffset.Now;
            DateTimeOffset offsetTime = time.ToOffset(timeZoneOffset);
            // Keeps the wall-clock fields in the requested offset and drops both the offset and
            // any ticks below a millisecond. For example, 12:00 UTC with a +08:00 offset is stored
            // as 20:00.
            var tTime = new DateTime(offsetTime.Year, offsetTime.Month, offsetTime.Day, offsetTime.Hour, offsetTime.Minute, offsetTime.Second, offsetTime.Millisecond);
            if (sendTime) SendTime = tTime;
            if (eventTime) EventTime = tTime;
        }

        protected void DeserializeByteData()
        {
            // Pinning keeps the buffer's address fixed while the marshaller reads from it. The
            // handle is freed in finally, even when the read fails.
            GCHandle pinnedPacket = GCHandle.Alloc(m_ByteData, GCHandleType.Pinned);
            try
            {
                m_Msg = (MSGHEADER_T)Marshal.PtrToStructure(pinnedPacket.AddrOfPinnedObject(), typeof(MSGHEADER_T));
            }
            catch (Exception t)
            {
                // Errors are logged, not thrown. If the read fails, the assignment never happens
                // and m_Msg keeps its previous fields.
                log.Error(t, "DeserializeByteData() Error!");
            }
            finally
            {
                pinnedPacket.Free();
            }
        }

        protected void SerializeByteData()
        {
            GCHandle pinnedPacket = GCHandle.Alloc(m_ByteData, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(m_Msg, pinnedPacket.AddrOfPinnedObject(), true);
            }
            catch (Exception t)
            {
                // As in DeserializeByteData, a failure is only logged, and ByteData then returns
                // whatever the buffer holds.
                log.Error(t, "SerializeByteData() Error!");
            }
            finally
            {
                pinnedPacket.Free();
            }
        }
    }
}
