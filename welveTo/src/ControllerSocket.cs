/*
 * Reads framed controller messages from one accepted TCP socket and publishes them as events, and
 * encodes and sends outgoing messages back over the same socket. Open arms an asynchronous peek.
 * Each completion reports how many bytes are waiting, and GetReceivedData then pulls exactly that
 * many with blocking Receive calls through a state machine (NODATA, MAGIC, HEADER, DATA). The
 * parser's position is kept in fields, so it carries over between callbacks. A complete message is
 * CRC-checked, decoded through ProcessHeader and DataStream, filtered by command and raised as
 * ControllerSocketRecvMsgEvent. The stream protocol found on the first accepted header is stored
 * in m_DataType and used both to decode input and to encode output in HandleEvent, which sends
 * nothing until it is known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net;
using SimpleEventBroker;
using Utils;
using iChen.OpenProtocol;

namespace welveTo
{
    /// <summary>
    /// Receive state lives in instance fields with no locking; OnReceiveData re-arms only after
    /// GetReceivedData has finished, so this class never has more than one receive pass outstanding
    /// on the socket.
    /// </summary>
    public class ControllerSocket : BaseDO, IClientConnection, IEventFilter, ISubscriber<SendMsgEventArgs>
    {
        /// <summary>
        /// Size of the peek buffer; one receive pass handles at most this many bytes, and any
        /// further bytes stay queued in the socket for the next pass.
        /// </summary>
        private const int BUFFER_SIZE = 4096;

        #region members
        /// <summary>
        /// Parser position: NODATA waits for the low magic byte, MAGIC for the high magic byte,
        /// HEADER collects the rest of the 64-byte header and DATA collects the body.
        /// </summary>
        private enum DATA_SECTION { NODATA, MAGIC, HEADER, DATA };

        /// <summary>
        /// Next write offset into the buffer of the current section (m_HeaderBuffer in HEADER,
        /// m_InputData in DATA).
        /// </summary>
        private int m_DataRead;
        /// <summary>
        /// Bytes still needed to finish the current section; the section completes when this
        /// reaches 0.
        /// </summary>
        private int m_DataRemaining;
        private DATA_SECTION m_ReadSection;

        /// <summary>
        /// Holds the fixed 64-byte header; bytes 0 and 1 are the magic, written by the NODATA and
        /// MAGIC states.
        /// </summary>
        private readonly byte[] m_HeaderBuffer = new byte[64];
        /// <summary>
        /// Body buffer of MsgLen - 64 bytes; after a successful decode it is replaced by the
        /// payload with its padding removed, which is the array the event carries.
        /// </summary>
        private byte[] m_InputData = null;

        /// <summary>
        /// Header of the message being assembled; built once all 64 header bytes are in and kept
        /// until the body completes.
        /// </summary>
        private IMsgHeader m_Message = null;
        private readonly Func<byte[], IMsgHeader> msgHeaderFactory;
        private readonly ICore core;

        /// <summary>
        /// Stream protocol of this connection; UNKNOWN until ProcessHeader accepts a header, and
        /// only assigned in that detection path, so it does not change afterwards.
        /// </summary>
        private DataStream.DATATYPE m_DataType = DataStream.DATATYPE.UNKNOWN;

        /// <summary>
        /// ProcessHeader groups this map by protocol, so each protocol is tried once and is
        /// accepted only if the decoded header names one of that protocol's controller types.
        /// </summary>
        private static readonly IReadOnlyDictionary<CONTROLLERTYPE, DataStream.DATATYPE> ProtocolsMap = new Dictionary<CONTROLLERTYPE, DataStream.DATATYPE>()
        {
            { CONTROLLERTYPE.Ai_01, DataStream.DATATYPE.Ai },
            { CONTROLLERTYPE.Ai_02, DataStream.DATATYPE.Ai },
            { CONTROLLERTYPE.Ai_11, DataStream.DATATYPE.Ai },
            { CONTROLLERTYPE.Ai_12, DataStream.DATATYPE.Ai },
            { CONTROLLERTYPE.CPC_60, DataStream.DATATYPE.Ai },
            { CONTROLLERTYPE.MPC_60, DataStream.DATATYPE.Ai },
            { CONTROLLERTYPE.SPS3300, DataStream.DATATYPE.R3K },
            { CONTROLLERTYPE.CBmold_300, DataStream.DATATYPE.R3K },
            { CONTROLLERTYPE.CBmold_800, DataStream.DATATYPE.R3K },
            { CONTROLLERTYPE.CDC2KWin, DataStream.DATATYPE.CDC2KWin },
        };
        #endregion

        #region events
        [Publishes("ClientDisconnect")]
        public event EventHandler<ClientDisconnectEventArgs> ClientDisconnectEvent;

        /// <summary>
        /// Raised by Close after the socket is closed; the args are empty, so handlers identify the
        /// connection through the sender.
        /// </summary>
        protected virtual void OnClientDisconnectEvent()
        {
            if (ClientDisconnectEvent != null)
                ClientDisconnectEvent(this, new ClientDisconnectEventArgs());
        }

        /// <summary>
        /// Event to be triggered when message is recieved from client socket
        /// </summary>
        [Publishes("ClientSocketRecvMsg")]
        public event EventHandler<ControllerSocketRecvMsgEventArgs> ControllerSocketRecvMsgEvent;

        /// <summary>
        /// Trigger event ControllerSocketRecvMsgEvent when a messsage is received from controller socket
        /// </summary>
        protected virtual void OnControllerSocketRecvMsgEvent(IMsgHeader header, byte[] data, string ip, int port, CLIENT_TYPE clientType)
        {
            // Action changes are left out of the debug log, while all other commands are
            // logged.
            if (header.CommandID != (ushort)MSGCOMMAND_C2S.ACTION_CHANGE)
                log.Debug("Socket received from [{1}:{2}] command ID [{0:X4}]", header.CommandID, IP, Port);

            // ControllerType is left UNKNOWN here, and the filter built from IP, port and client
            // type lets subscribers tell which connection sent the message; data is null for
            // header-only messages.
            ControllerSocketRecvMsgEvent?.Invoke
            (
                this, 
                new ControllerSocketRecvMsgEventArgs
                {
                    Header = header,
                    Data = data,
                    IP = ip,
                    Port = port,
                    Priority = header.Priority,
                    ClientType = clientType,
                    ControllerType = CONTROLLERTYPE.UNKNOWN,
                    Filter = FilterBuilder.BuildFilter(ip, port, clientType)
                }
            );
        }
        #endregion

        #region Properties
        /// <summary>
        /// Set by the constructor and Open, cleared by Close; receiving and sending both check it.
        /// </summary>
        public bool IsSocketAlive { get; private set; } = false;

        /// <summary>
        /// Only changed by HandleReconnect, which copies it from the connection this one replaces.
        /// </summary>
        public int RetryCount { get; private set; } = 0;

        private Socket sock { get; }

        public CLIENT_TYPE ClientType
        {
            /// <summary>
            /// ControllerSocket, hardcoded, for now
            /// </summary>
            get { return CLIENT_TYPE.CONTROLLER; }
        }

        public string IP { get; }

        public int Port { get; }

        /// <summary>
        /// Socket.Connected reflects the state as of the last I/O operation, so a closed peer can
        /// still read as connected until a receive or send fails.
        /// </summary>
        public bool IsConnected { get { return sock.Connected; } }

        public DateTime LastConnectionTime { get; }

        public DateTime LastDisconnectionTime { get; private set; }
        #endregion

        #region Genaral
        public string ID { get { return id; } }

        public string OrgId { get { return null; } }

        public ControllerSocket(ILogger log, ICore core, Socket sock, Func<byte[], IMsgHeader> msgHeaderFactory)
            : base(log)
        {
            LastConnectionTime = DateTime.Now;

            this.msgHeaderFactory = msgHeaderFactory;
            this.sock = sock;

            IsSocketAlive = true;

            this.core = core;

            // With a null socket, IP stays null and Port stays 0, so the ID below becomes ":0".
            if (sock != null)
            {
                var ip_end_point = (IPEndPoint)sock.RemoteEndPoint;
                this.IP = ip_end_point.Address.ToString();
                this.Port = ip_end_point.Port;

                // Starts the parser in NODATA with no partial header.
                ResetDataReadState();
            }

            // ID is the remote endpoint as "ip:port".
            id = string.Format("{0}:{1}", IP, Port);
        }

        /// <summary>
        /// Carries the disconnection time and retry count over from the connection this one
        /// replaces.
        /// </summary>
        public void HandleReconnect(IClientConnection oldSocket)
        {
            LastDisconnectionTime = oldSocket.LastDisconnectionTime;
            RetryCount = oldSocket.RetryCount;
        }

        /// <summary>
        /// Setup a callback to start waiting for data on the socket
        /// </summary>
        public void Open()
        {
            // Marked alive before the first receive is armed, because GetReceivedData stops at
            // once on a socket that is not marked alive.
            IsSocketAlive = true;

            SetupReceiveCallback();
        }
        #endregion

        /// <summary>
        /// Setup a callback to start waiting for data on the client socket
        /// </summary>
        private void SetupReceiveCallback()
        {
            try
            {
                AsyncCallback recieveData = OnReceiveData;
                byte[] buffer = new byte[BUFFER_SIZE];
                // Peek leaves the bytes in the socket, so this buffer is never read; the callback
                // only learns how many bytes are waiting (up to BUFFER_SIZE) and GetReceivedData
                // removes them with blocking Receive calls. Passing this as state lets the
                // callback recover the instance.
                sock.BeginReceive(buffer, 0, BUFFER_SIZE, SocketFlags.Peek, recieveData, this);
            }
            catch (SocketException e)
            {
                // A failure here is only logged; no further receive is armed and Close is not
                // called.
                log.Error(e, "Failed to setup receive callback!");
            }
            catch (Exception e)
            {
                log.Error(e, "Failed to setup receive callback!");
            }
        }

        /// <summary>
        /// Method called when data is received on the client socket
        /// </summary>
        /// <param name="ar">AsyncResult</param>
        private void OnReceiveData(IAsyncResult ar)
        {
            ControllerSocket cs = (ControllerSocket)ar.AsyncState;
            // A disconnected socket ends the receive loop here without calling Close, so no
            // disconnect event is raised on this path.
            if (!cs.IsConnected) return;

            // False means the peer closed or a receive failed, so the socket is closed and not
            // re-armed; true arms the next peek.
            if (!cs.GetReceivedData(ar))
            {
                cs.Close();
            }
            else
            {
                cs.SetupReceiveCallback();
            }
        }

        /// <summary>
        /// Block command under certain conditions.
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        private bool ShouldBlockCommand(MSGCOMMAND_C2S command)
        {
            // Only ACTION_CHANGE can be blocked; every other command passes.
            switch (command)
            {
                case MSGCOMMAND_C2S.ACTION_CHANGE:
                    // Action changes are dropped unless at least one connected terminal has the
                    // Actions filter, so they are not forwarded when no terminal asks for them.
                    if (!core.Terminals.Any(t => t.Filters.HasFlag(Filters.Actions)))
                    {
                        log.Debug("{0} command blocked because there are no terminals connected with Actions filter.", command);
                        return true;
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Decode header with the data stream protocol, detecting the protocol if not yet known
        /// </summary>
        /// <param name="msg">Message of header</param>
        /// <returns>If the header is decoded with a known protocol</returns>
        private bool ProcessHeader(IMsgHeader msg)
        {
            // Output buffer for the decoded header; DataStream.Process returns null when the bytes
            // are not a valid stream for the given protocol. Both paths pass 8 as the start, the
            // same value used for the header CRC.
            byte[] tmp = new byte[64];

            // Once the protocol is known, every header is decoded with it, and a decode failure
            // throws instead of returning false.
            if (m_DataType != DataStream.DATATYPE.UNKNOWN)
            {
                tmp = DataStream.Process(msg.ByteData, tmp, 8, m_DataType);
                if (tmp == null)
                    throw new ApplicationException("Invalid header in data stream!");

                msg.ByteData = tmp;
                return true;
            }
            else
            {
                // backup old header data
                var oldHeader = msg.ByteData;
                // Each attempt decodes from this untouched copy, because an earlier attempt may
                // already have replaced msg.ByteData.
                var header = new byte[oldHeader.Length];
                Array.Copy(oldHeader, 0, header, 0, header.Length);

                // Grouping gives one attempt per distinct protocol: three for the map above.
                foreach (var p in ProtocolsMap.GroupBy(kv => kv.Value))
                {
                    Console.WriteLine($"[{IP}:{Port}] Trying protocol {p.Key}...");

                    // try to process current header
                    tmp = DataStream.Process(header, tmp, 8, p.Key);

                    if (tmp == null)
                    {
                        Console.WriteLine($"[{IP}:{Port}] Protocol is not {p.Key} : Invalid stream.");
                        continue;
                    }

                    msg.ByteData = tmp;
                    // Reserved byte of the decoded header; it must be zero for the decode to
                    // count.
                    var br = msg.ByteData[(int)MSGHEADER_FIELD_POS.pos_Reserved];

                    // A decode is accepted only if it looks plausible: the controller type belongs
                    // to this protocol, the padding offset is 0 to 7 and the reserved byte is 0.
                    // For example, an Ai decode that names SPS3300 is rejected and the next
                    // protocol is tried.
                    if (p.Any(kv => msg.ControllerType == (int)kv.Key) && msg.Offset < 8 && msg.Offset >= 0 && br == 0x00)
                    {
                        // Fixes the protocol for the rest of the connection, for input and output
                        // alike.
                        m_DataType = p.Key;
                        Console.WriteLine($"[{IP}:{Port}] Protocol is {p.Key}.");
                        return true;
                    }
                    else
                    {
                        Console.WriteLine($"[{IP}:{Port}] Protocol is not {p.Key} : ({(CONTROLLERTYPE)msg.ControllerType},{msg.Offset},{br.ToString("X2")}).");
                        continue;
                    }
                }

                // No protocol matched; m_DataType stays UNKNOWN, so the next header is probed
                // again.
                return false;
            }
        }

        /// <summary>
        /// This will be called when there is data on the client socket, get the data and update into inbox
        /// </summary>
        /// <param name="ar">AsyncResult</param>
        /// <returns>If the socket is still usable</returns>
        protected virtual bool GetReceivedData(IAsyncResult ar)
        {
            ControllerSocket cs = (ControllerSocket)ar.AsyncState;
            // Stops without reading once Close has cleared IsSocketAlive.
            if (!cs.IsConnected || !cs.IsSocketAlive) return false;

            int nReadSize = 0;

            try
            {
                // Completes the peek; the result is how many bytes are waiting, none of which have
                // been removed from the socket yet.
                nReadSize = sock.EndReceive(ar);
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
            {
                log.Error("Socket [{0}] is closed by the other end!", cs.ID);
                return false;
            }
            catch (SocketException e)
            {
                log.Error(e, "Error receiving data from socket [{1}] - {0}.", e.SocketErrorCode, cs.ID);
                return false;
            }
            catch (Exception e)
            {
                log.Error(e);
                return false;
            }

            // A zero-byte completion means the peer closed the connection.
            if (nReadSize == 0)
            {
                log.Error("Socket [{0}] received 0 bytes of data - disconnected from the other end!", cs.ID);
                return false;
            }

            // Consumes exactly the peeked count; a message split across batches resumes on the
            // next pass because the section and offsets are kept in fields.
            while (nReadSize > 0)
            {
                switch (m_ReadSection)
                {
                    case DATA_SECTION.NODATA:
                        try
                        {
                            // Reads one byte at a time and discards any byte that is not the low
                            // magic byte, so the parser can resync after garbage.
                            sock.Receive(m_HeaderBuffer, 0, 1, SocketFlags.None);
                            nReadSize--;
                        }
                        catch (SocketException e)
                        {
                            Console.Error.WriteLine($"[{IP}:{Port}] Error receiving data from the socket: {e.Message}");
                            return false;
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine($"[{IP}:{Port}] {e.Message}");
                            return false;
                        }

                        // header[0] = 0x40
                        if (m_HeaderBuffer[0] == (MsgHeader.DefaultMagicNum & 0xFF))
                            m_ReadSection = DATA_SECTION.MAGIC;
                        break;
                    case DATA_SECTION.MAGIC:
                        try
                        {
                            // The candidate high magic byte goes to index 1 of the header buffer.
                            sock.Receive(m_HeaderBuffer, 1, 1, SocketFlags.None);
                            nReadSize--;
                        }
                        catch (SocketException e)
                        {
                            Console.Error.WriteLine($"[{IP}:{Port}] Error receiving data from the socket: {e.Message}");
                            return false;
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine($"[{IP}:{Port}] {e.Message}");
                            return false;
                        }

                        // header[1] = 0x20, Header size = 64
                        if (m_HeaderBuffer[1] == ((MsgHeader.DefaultMagicNum & 0xFF00) >> 8))
                        {
                            // Both magic bytes are already in place, so header reading continues
                            // right after them.
                            m_ReadSection = DATA_SECTION.HEADER;
                            this.m_DataRead = 2;
                            this.m_DataRemaining = 62;
                        }
                        else if (m_HeaderBuffer[1] == (MsgHeader.DefaultMagicNum & 0xFF))
                        {
                            // A repeated low byte may itself start the magic; index 0 still holds
                            // the low byte, and the next byte is tested as the high byte again.
                            m_ReadSection = DATA_SECTION.MAGIC;
                        }
                        else
                        {
                            // Any other byte restarts the search for the low magic byte.
                            m_ReadSection = DATA_SECTION.NODATA;
                        }
                        break;
                    case DATA_SECTION.HEADER:
                        // The read is capped at the bytes still missing from the header so that
                        // bytes of a following section are left for the next loop pass. For
                        // example, 100 peeked bytes split as 1 + 1 + 62, leaving 36 for the body.
                        int nLeftReadSize = nReadSize;

                        if (nLeftReadSize > this.m_DataRemaining)
                            nLeftReadSize = this.m_DataRemaining;

                        int nCurReadSize = 0;

                        try
                        {
                            // m_DataRead = 2, m_DataRemaining = 62
                            nCurReadSize = sock.Receive(m_HeaderBuffer, this.m_DataRead, nLeftReadSize, SocketFlags.None);
                            nReadSize = nReadSize - nCurReadSize;
                        }
                        catch (SocketException e)
                        {
                            Console.Error.WriteLine($"[{IP}:{Port}] Error receiving data from the socket: {e.Message}");
                            return false;
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine($"[{IP}:{Port}] {e.Message}");
                            return false;
                        }

                        // m_DataRead = 64, m_DataRemaining = 0
                        this.m_DataRead += nCurReadSize;
                        this.m_DataRemaining -= nCurReadSize;

                        if (this.m_DataRemaining > 0)
                            break;
                        // m_DataRemaining = 0
                        // parse header info, 获取 this.m_Message.MsgLen
                        m_Message = msgHeaderFactory(m_HeaderBuffer);
                        // first time means this is a Header message, header size is 64 bytes.
                        if (m_Message.MsgLen == 64)
                        {
                            // Header-only message (MsgLen 64): its CRC covers header bytes from
                            // index 8 onward and is checked on the raw bytes before decoding. Each
                            // failure below is only logged; the message is dropped and parsing
                            // restarts at NODATA.
                            if (!(Util.CalCRC(m_Message.ByteData, 8) == m_Message.CRC))
                            {
                                log.Error("[{0}:{1}] CRC Error!", IP, Port);
                            }
							else if (!ProcessHeader(m_Message))
							{
								log.Error("[{0}:{1}] Unknown Protocol!", IP, Port);
							}
                            else if (!Controller.IsValidControllerMessageID(m_Message.CommandID))
                            {
                                log.Error("[{0}:{1}] Controller Command Unknown : [{2:X4}]", IP, Port, m_Message.CommandID);
                            }
                            // block command based on conditions
                            else if (ShouldBlockCommand((MSGCOMMAND_C2S)m_Message.CommandID))
                            {
                                log.Debug("[{0}:{1}] Command {2} blocked.", IP, Port, (MSGCOMMAND_C2S)m_Message.CommandID);
                            }
                            else // the header is complete || CRC is ok
                            {
                                OnControllerSocketRecvMsgEvent(this.m_Message, null, IP, Port, ClientType);
                            }
                            // Every outcome of a header-only message returns the parser to NODATA.
                            ResetDataReadState();
                        }
                        else if (m_Message.MsgLen < 64)
                        {
                            // A length shorter than the header itself is dropped.
                            log.Error("[{0}:{1}] Message length < 64!", IP, Port);
                            ResetDataReadState();
                        }
                        else if (m_Message.MsgLen > 10 * 1024 * 1024) // most likely...
                        {
                            // Lengths above 10 MB are dropped without allocating a body buffer.
                            log.Error("[{0}:{1}] Message length > 10MB!", IP, Port);
                            ResetDataReadState();
                        }
                        // message other than a Header message
                        else
                        {
                            // will have more data coming, setup buffer...
                            m_InputData = new byte[m_Message.MsgLen - 64];
                            // The body size is MsgLen - 64; for example, MsgLen 128 gives a
                            // 64-byte body. m_DataRead restarts at 0 because the body has its own
                            // buffer.
                            m_DataRemaining = m_InputData.Length;
                            this.m_DataRead = 0;
                            m_ReadSection = DATA_SECTION.DATA;
                        }
                        break;
                    case DATA_SECTION.DATA:
                        // Capped like the header read so that bytes of the next message are not
                        // pulled into this body.
                        int nLeftSize = nReadSize;

                        if (nLeftSize > this.m_DataRemaining)
                            nLeftSize = this.m_DataRemaining;

                        int nCurSize = 0;

                        try
                        {
                            // receive more by nLeftSize:
                            // m_DataRead, m_Message.MsgLen = 128 => 64, 192 => .
                            nCurSize = sock.Receive(m_InputData, m_DataRead, nLeftSize, SocketFlags.None);
                            nReadSize -= nCurSize;
                        }
                        catch (SocketException e)
                        {
                            Console.Error.WriteLine($"[{IP}:{Port}] Error receiving data from the socket: {e.Message}");
                            return false;
                        }
                        catch (Exception e)
                        {
                            Console.Error.WriteLine($"[{IP}:{Port}] {e.Message}");
                            return false;
                        }

                        // receive more by nLeftSize:
                        // m_DataRead, m_Message.MsgLen = 128 => 64, 192 => 0
                        this.m_DataRead += nCurSize;
                        this.m_DataRemaining -= nCurSize;

                        if (this.m_DataRemaining > 0)
                            break;

                        // until all bytes are received. In our example scenario, m_DataRemaining = 0.
                        // calculate two CRCs

                        var crcHeader = Util.CalCRC(m_Message.ByteData, 8);
                        var crcData = Util.CalCRC(m_InputData, 0);
                        // The message CRC is the 16-bit sum of the header CRC and the body CRC,
                        // both taken on undecoded bytes. For example, 0xFFF0 + 0x0020 = 0x10010 is
                        // kept as 0x0010.
                        var crc = (crcHeader + crcData) % 65536;

                        if (!(crc == m_Message.CRC))
                        {
                            log.Error("[{1}:{2}] CRC Error!!! [{0}]", m_Message.Counter, IP, Port);
                        }
						else if (!ProcessHeader(m_Message))
						{
							log.Error("[{1}:{2}] Unknown Protocol! [{0}]", m_Message.Counter, IP, Port);
						}
                        // whether m_Message.CommandID is in controller command list.
                        else if (!Controller.IsValidControllerMessageID(m_Message.CommandID))
                        {
                            log.Error("[{1}:{2}] Controller Command Unknown : [{0:X4}]", m_Message.CommandID, IP, Port);
                        }
                        // block command based on conditions
                        else if (ShouldBlockCommand((MSGCOMMAND_C2S)m_Message.CommandID))
                        {
                            log.Debug("[{1}:{2}] Command {0} blocked.", (MSGCOMMAND_C2S)m_Message.CommandID, IP, Port);
                        }
                        else if (!(m_Message.Offset < 8))
                        {
                            log.Error("[{1}:{2}] Offset >= 8! [{0}]", m_Message.Counter, IP, Port);
                        }
                        else if (((int)m_Message.MsgLen - 64 - m_Message.Offset) < 0)
                        {
                            log.Error("[{1}:{2}] Offset Out of Range ! [{0}]", m_Message.Counter, IP, Port);
                        }
                        else // full message is read, trigger 
                        {
                            // Offset counts padding bytes at the end of the body, and the checks
                            // above keep it between 0 and 7 and within the body. For example,
                            // MsgLen 136 with Offset 3 decodes a 72-byte body and then drops its
                            // last 3 bytes, leaving 69 bytes of payload.
                            var input = new byte[m_Message.MsgLen - 64];
                            input = DataStream.Process(m_InputData, input, 0, m_DataType);
                            if (input != null)
                            {
                                m_InputData = new byte[m_Message.MsgLen - 64 - m_Message.Offset];
                                Array.Copy(input, 0, m_InputData, 0, input.Length - m_Message.Offset);
                                OnControllerSocketRecvMsgEvent(this.m_Message, m_InputData, IP, Port, ClientType);
                            }
                            else
                            {
                                log.Error("[{1}:{2}] Invalid additional data stream! [{0}]", m_Message.Counter, IP, Port);
                            }
                        }
                        // The parser is reset whether the message was delivered or dropped.
                        ResetDataReadState();
                        break;
                    default:
                        log.Error("[{1}:{2}] Unknown State : {0}!", this.m_ReadSection, IP, Port);
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Client closing, shutdown & close the client socket.
        /// </summary>
        public void Close()
        {
            log.Info("Client at {0}:{1} disconnected.", IP, Port);

            try
            {
                // IsSocketAlive is cleared only if Shutdown does not throw; the finally block
                // closes the handle in both cases.
                sock.Shutdown(SocketShutdown.Both);
                IsSocketAlive = false;
                Thread.Sleep(10);
            }
            catch (SocketException e)
            {
                log.Error(e, "Socket close failed!");
            }
            catch (Exception e)
            {
                log.Error(e, "Socket close failed!");
            }
            finally
            {
                // Closed whether or not the shutdown succeeded, so the handle is always released.
                sock?.Close();
            }

            // Drops any partially parsed message.
            ResetSocketReadState();

            LastDisconnectionTime = DateTime.Now;

            // Raised after the handle is closed and LastDisconnectionTime is set, so handlers see
            // the final state.
            OnClientDisconnectEvent();
        }

        #region private Method
        /// <summary>
        /// Returns the parser to waiting for a magic byte; m_Message and m_InputData keep their old
        /// values until they are overwritten.
        /// </summary>
        private void ResetDataReadState()
        {
            m_DataRead = 0;
            m_DataRemaining = 0;
            m_ReadSection = DATA_SECTION.NODATA;
        }

        private void ResetSocketReadState()
        {
            ResetDataReadState();
        }

        private void ResetState()
        {
            m_ReadSection = DATA_SECTION.NODATA;
        }
        #endregion

        #region Event Handling Method
        /// <summary>
        /// Listen for event OutMessageToClient, sent message to target controller
        /// </summary>
        [SubscribesTo("OutMessageToClient")]
        public void HandleEvent(object sender, SendMsgEventArgs e)
        {
            // Outgoing messages must use the same stream protocol as incoming ones, so nothing is
            // sent until ProcessHeader has detected it from a controller message.
            if (m_DataType == DataStream.DATATYPE.UNKNOWN)
                return; // message only valid with right datatype

            // Only ControllerSendMsgEventArgs carry a header to send; other SendMsgEventArgs are
            // ignored here.
            if (e is ControllerSendMsgEventArgs)
            {
                ControllerSendMsgEventArgs evt = (ControllerSendMsgEventArgs)e;

                IMsgHeader header = evt.Header;
                byte[] body = evt.Data;
                int inputLen = 0; // user data length

                // Outgoing headers are stamped with IPAddress.Any as the sender address.
                header.SenderIP = IPAddress.Any;

                if (body != null)
                    inputLen = body.Length;
                byte[] data = new byte[header.MsgLen];
				header.SetMessageTime(evt.TimeZoneOffset, DateTimeOffset.Now, true, false);

				// MsgLen is rounded up to a multiple of 8, and Offset records the padding. For
				// example, MsgLen 70 gives 70 % 8 = 6, so Offset is 2 and MsgLen becomes 72.
				if (header.MsgLen % 8 == 0)
					header.Offset = 0;
				else
				{
					header.Offset = (byte)(8 - header.MsgLen % 8);
				}
				// Data length
				header.MsgLen += header.Offset;

                // Header bytes come first, followed directly by the body.
                Array.Copy(header.ByteData, 0, data, 0, header.ByteData.Length);
                if (inputLen > 0)
                    Array.Copy(body, 0, data, header.ByteData.Length, body.Length);

                var tmp = new byte[data.Length];
                // Encodes with the connection's protocol, using the same start value of 8 as
                // decoding; null means encoding failed, and nothing is sent.
                data = DataStream.Filter(data, tmp, 8, m_DataType);
                if (data == null)
                {
                    log.Error("[{0}:{1}] - Error encoding message!", IP, Port);
                    return;
                }

                // The CRC is computed over the encoded bytes from index 8 and written into the
                // header's CRC field, matching the receive side, which checks CRCs on undecoded
                // bytes.
                var crc = Util.GetByteArrayFromValue(Util.CalCRC(data, 8));
                Array.Copy(crc, 0, data, (int)MSGHEADER_FIELD_POS.pos_CRC, crc.Length);

                // start async send
                if (IsConnected && IsSocketAlive)
                {
                    // Sent asynchronously, with the socket passed as state for the callback; send
                    // errors are only logged and do not close the connection.
                    sock.BeginSend(
                    data,
                    0,
                    data.Length,
                    SocketFlags.None,
                    (ar) =>
                    {
                        var s = (Socket)ar.AsyncState;
                        try
                        {
                            var sentCnt = s.EndSend(ar);
                            // STATUS_REQ sends are left out of the debug log.
                            if (header.CommandID != (ushort)MSGCOMMAND_S2C.STATUS_REQ)
                                log.Debug("Socket [{0}:{1}] sent command {2} [{3:X4}] with {4} bytes", IP, Port, (MSGCOMMAND_S2C)header.CommandID, header.CommandID, sentCnt);
                        }
                        catch (SocketException ex)
                        {
                            log.Error(ex, "Error sending message on socket [{0}:{1}] - {2}", IP, Port, ex.SocketErrorCode);
                        }
                    },
                    sock);
                }
            }
        }
        #endregion
    }
}
