/*
 * Plays a machine controller over a local TCP socket for tests. Send builds a 64-byte header plus
 * a padded body, encodes it with the cipher picked from the controller type, stamps a CRC and
 * writes it. Meanwhile a background thread decodes every incoming frame into a blocking queue.
 * Expect, ExpectAll and Silent take frames from that queue and throw away the ones that don't
 * match, so a frame skipped by one wait is gone for the next. Dispose closes the socket, which
 * ends the reader and sets Closed.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Utils;
using welveTo;

namespace welveTo.Tests
{
    /// <summary>
    /// A machine's controller played over TCP on 127.0.0.1, framing its messages with the
    /// project's own MsgHeader and DataStream (CDC2KWin cipher by default).
    /// </summary>
    public sealed class ControllerClient : IDisposable
    {
        public class Frame
        {
            public MsgHeader Header;
            public byte[] Body;
            /// <summary>
            /// Arguments 1 to 3 pick their own field; any other n reads Arg4.
            /// </summary>
            public uint Arg(int n) => (n == 1 ? Header.Arg1 : n == 2 ? Header.Arg2 : n == 3 ? Header.Arg3 : Header.Arg4).Get32BitsValueFromByteArray();
            public string Text => Encoding.ASCII.GetString(Body);
        }

        static readonly ILogger Log = new FileLog(typeof(ControllerClient));
        readonly TcpClient tcp = new TcpClient();
        readonly BlockingCollection<Frame> frames = new BlockingCollection<Frame>();
        readonly DataStream.DATATYPE type;
        /// <summary>
        /// Starts at 1 and goes up once per sent frame.
        /// </summary>
        ulong counter = 1;

        public byte ControllerType { get; }
        public uint SessionId { get; set; } = 777;

        public ControllerClient(byte controllerType = (byte)CONTROLLERTYPE.CDC2KWin, int port = 0)
        {
            ControllerType = controllerType;
            // CDC2KWin uses its own cipher; SPS3300 and every type from CBmold_300 upward use R3K;
            // all other types use Ai.
            type = controllerType == (byte)CONTROLLERTYPE.CDC2KWin ? DataStream.DATATYPE.CDC2KWin
                : controllerType == (byte)CONTROLLERTYPE.SPS3300 || controllerType >= (byte)CONTROLLERTYPE.CBmold_300 ? DataStream.DATATYPE.R3K : DataStream.DATATYPE.Ai;
            tcp.Connect("127.0.0.1", port == 0 ? ServerFixture.Config.Port : port);
            // The reader runs for the life of the socket; as a background thread it does not keep
            // the test process alive.
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        /// <summary>Builds, encodes and sends one frame; args are Arg1..Arg4.</summary>
        public void Send(MSGCOMMAND_C2S cmd, byte[] body = null, uint arg1 = 0, uint arg2 = 0, uint arg3 = 0, uint? session = null, bool badCrc = false)
        {
            body = body ?? new byte[0];
            // Pads the body to a multiple of 8: a 13-byte body gets 3 zero bytes and MsgLen 64 +
            // 13 + 3 = 80. Offset carries the 3 so the receiver can strip them.
            var pad = (8 - body.Length % 8) % 8;
            var h = new MsgHeader(Log)
            {
                CommandID = (ushort)cmd,
                ControllerType = ControllerType,
                SessionID = session ?? SessionId,
                Counter = counter++,
                Offset = (byte)pad,
                MsgLen = (uint)(64 + body.Length + pad),
                SenderIP = System.Net.IPAddress.Loopback,
                Arg1 = arg1.GetByteArrayFromValue(),
                Arg2 = arg2.GetByteArrayFromValue(),
                Arg3 = arg3.GetByteArrayFromValue(),
            };
            var plain = h.ByteData.Concat(body).Concat(new byte[pad]).ToArray();
            var data = DataStream.Filter(plain, new byte[plain.Length], 8, type);
            // The CRC is taken over the encoded bytes from offset 8 and written into bytes 6 and 7
            // afterwards, so it describes what goes on the wire; badCrc shifts it by one so the
            // server should reject the frame.
            var crc = Util.CalCRC(data, 8);
            if (badCrc) crc++;
            Array.Copy(crc.GetByteArrayFromValue(), 0, data, 6, 2);
            // Locked because a timer thread may send ALIVE while the test thread sends, and two
            // writes must not interleave on the stream.
            lock (tcp) tcp.GetStream().Write(data, 0, data.Length);
        }

        /// <summary>A controller that has joined and been answered; the join's own MOLD_SUMMARY_INFO_REQ may come before or after the reply.</summary>
        public static ControllerClient Joined(uint serial, byte type = (byte)CONTROLLERTYPE.CDC2KWin)
        {
            var c = new ControllerClient(type);
            c.Join(serial);
            // The join reply's Arg1 is expected to be 1; Expect skips any frames before it,
            // including the join's mold summary request when that comes first.
            Xunit.Assert.Equal(1u, c.Expect(MSGCOMMAND_S2C.JOIN_REPLY).Arg(1));
            return c;
        }

        /// <summary>
        /// Arg1 is the serial and Arg3 the session id. Arg2 packs the bytes 1, 2, 3, which the jobs
        /// tests read back as version 1.2.3. The model goes in the body, NUL-terminated.
        /// </summary>
        public void Join(uint serial, string model = "TESTMODEL") =>
            Send(MSGCOMMAND_C2S.JOIN, Encoding.ASCII.GetBytes(model + "\0"), serial, BitConverter.ToUInt32(new byte[] { 1, 2, 3, 0 }, 0), SessionId);

        /// <summary>Waits for the next frame with this command, skipping others (ALIVE etc.).</summary>
        public Frame Expect(MSGCOMMAND_S2C cmd, int timeoutMs = 5000)
        {
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            // The wait left is recomputed on each pass; clamping at 0 matters because TryTake
            // treats -1 as an infinite wait.
            while (frames.TryTake(out var f, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)))
                if (f.Header.CommandID == (ushort)cmd) return f;
            throw new TimeoutException($"No {cmd} from the server.");
        }

        /// <summary>True when no frame with this command arrives within the time.</summary>
        public bool Silent(MSGCOMMAND_S2C cmd, int timeoutMs = 1500)
        {
            // Any frame of this command within the time makes this false; other frames are
            // consumed on the way.
            try { Expect(cmd, timeoutMs); return false; } catch (TimeoutException) { return true; }
        }

        public bool Closed { get; private set; }

        void ReadLoop()
        {
            var s = tcp.GetStream();
            try
            {
                while (true)
                {
                    var raw = ReadExactly(s, 64);
                    // Bytes 2 to 5 give the total length before the frame is decoded, so they are
                    // read from the raw header; the rest of the frame is then read in full.
                    var len = BitConverter.ToInt32(raw, 2);
                    var all = raw.Concat(ReadExactly(s, len - 64)).ToArray();
                    var plain = DataStream.Process(all, new byte[all.Length], 8, type);
                    var h = new MsgHeader(Log, plain.Take(64).ToArray());
                    // The body drops the header and the Offset padding bytes.
                    frames.Add(new Frame { Header = h, Body = plain.Skip(64).Take(len - 64 - h.Offset).ToArray() });
                }
            }
            catch (Exception) { Closed = true; }
        }

        static byte[] ReadExactly(NetworkStream s, int n)
        {
            var buf = new byte[n];
            for (int got = 0, r; got < n; got += r)
                if ((r = s.Read(buf, got, n - got)) == 0) throw new SocketException();
            return buf;
        }

        public void Dispose() => tcp.Close();

        /// <summary>Waits for one frame of each command, in any order (the server's out threads may reorder).</summary>
        public Frame[] ExpectAll(params MSGCOMMAND_S2C[] cmds)
        {
            var got = new Frame[cmds.Length];
            var until = DateTime.Now.AddMilliseconds(5000);
            // Each frame fills the first empty slot with its command. A frame that fits no empty
            // slot, including a repeat of a command already found, is dropped. All slots share one
            // 5-second deadline.
            while (got.Contains(null) && frames.TryTake(out var f, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)))
                for (int i = 0; i < cmds.Length; i++)
                    if (got[i] == null && f.Header.CommandID == (ushort)cmds[i]) { got[i] = f; break; }
            // The message names only the commands still missing.
            if (got.Contains(null)) throw new TimeoutException($"No {string.Join(", ", cmds.Where((c, i) => got[i] == null))} from the server.");
            return got;
        }
    }
}
