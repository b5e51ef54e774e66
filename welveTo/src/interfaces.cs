/*
 * Shared contracts for the server: client connections, configuration, controllers, the core host,
 * listeners and logging, plus the controller model enum. ControllersNodeManager reads
 * IController's fixed fields and uses ILogger; IConfig carries the ports, including the OPC UA
 * port, and the feature switches.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using iChen.OpenProtocol;
using Utils;

namespace welveTo
{
    /// <summary>
    /// A connection to a controller or another client, with reconnect tracking through RetryCount
    /// and the connection timestamps.
    /// </summary>
    public interface IClientConnection
    {
        CLIENT_TYPE ClientType { get; }
        string IP { get; }
        int Port { get; }
        string ID { get; }
        bool IsConnected { get; }
        bool IsSocketAlive { get; }
        DateTime LastConnectionTime { get; }
        DateTime LastDisconnectionTime { get; }
        int RetryCount { get; }
        void Close();
        void Open();
        /// <summary>
        /// Receives the previous connection for the same peer so the new one can take over from it.
        /// </summary>
        void HandleReconnect(IClientConnection oldSocket);
    }

    public interface IConfig
    {
        string IP { get; }
        ushort Port { get; }
        ushort Terminal_Ws_Port { get; }
        /// <summary>
        /// Ports are ushort, which limits them to the valid TCP range of 0 to 65535.
        /// </summary>
        ushort OpcUa_Port { get; }

        string DatabaseSchema { get; }
        ushort DatabaseVersion { get; }
        int SendAliveCounter { get; }
        int RecvAliveCounter { get; }

        int InThread_Num { get; }
        int OutThread_Num { get; }
        string JobModesFile { get; }

        ushort iChenWeb_Port { get; }
        string iChenWeb_WWW { get; }
        string iChenWeb_TerminalConfigFile { get; }
        string iChenWeb_ServerLogs_Path { get; }
        int iChenWeb_Timeout { get; }
        bool RestrictMoldsToJobCards { get; }

        bool EnableCloudCache { get; }
        string CloudCache_Connection { get; }

        bool EnableDataStore { get; }
        string DataStore { get; }

        bool EnableCloudStore { get; }
        string CloudStore_Account { get; }
        string CloudStore_Key { get; }
        string CloudStore_Signature { get; }

        bool EnableCloudLog { get; }
        string CloudLog_Account { get; }
        string CloudLog_Key { get; }

        bool EnableOpcUa { get; }
        string OpcUa_Key { get; }
    }

    /// <summary>
    /// A live controller. It exposes some states twice: ControllerType, OpMode and JobMode here,
    /// and OP_ControllerType, OP_Opmode and OP_Jobmode below. ControllersNodeManager publishes the
    /// OP_ values, and for IsConnected it uses OpMode compared with OFFLINE.
    /// </summary>
    public interface IController
    {
        // Quick look
        CONTROLLERTYPE ControllerType { get; }
        OPMODE OpMode { get; }
        JOBMODE JobMode { get; }

        // General fields
        uint SerialId { get; }
        string DisplayId { get; }
        string Model { get; }
        Version Version { get; }
        string Firmware { get; }
        string ProgramId { get; }
        
        // Dynamic job fields
        string MoldName { get; }
        uint OperatorId { get; }
        string IP { get; }
        int Port { get; }
        DateTime LastConnectionTime { get; }
        uint SessionId { get; }
        TimeSpan TimeZoneOffset { get; }
        string OrgId { get; }

        bool IsUnderJobCardControl { get; }
        string JobCardId { get; }

        // Complete fields
        Languages OP_Language { get; }
        OpModes OP_Opmode { get; }
        JobModes OP_Jobmode { get; }
        ControllerTypes OP_ControllerType { get; }

        // Dynamic data
        IReadOnlyDictionary<string, double> LastCycleData { get; }
        IReadOnlyDictionary<string, double> Settings { get; }

        void Initialize();
        Task Disconnect();
    }

    public interface ICore
    {
        bool Run();
        void Shutdown();

        IReadOnlyCollection<IController> Controllers { get; }
        IReadOnlyCollection<ITerminal> Terminals { get; }
    }

    public interface IListener
    {
        void Start(IPAddress ipAddress, int port);
        void Close();
    }

    /// <summary>
    /// Each level has a synchronous form, a Task-returning form selected by the bool argument, and
    /// an exception-only form. Error also has a form that takes both an exception and a message.
    /// </summary>
    public interface ILogger
    {
        string Level { get; }

        void Debug(string format, params object[] args);
        Task Debug(bool isAsync, string format, params object[] args);
        void Debug(Exception ex);

        void Info(string format, params object[] args);
        Task Info(bool isAsync, string format, params object[] args);
        void Info(Exception ex);

        void Error(string format, params object[] args);
        void Error(Exception ex, string format, params object[] args);
        void Error(Exception ex);

        void Flush();
    }

    /// <summary>
    /// Controller model types
    /// </summary>
    public enum CONTROLLERTYPE
    {
        SPS3300,
        Ai_01,
        Ai_11,
        CDC2KWin,
        CDC3000,
        NewAge,
        Ai_02,
        Ai_12,
        CPC_60,
        MPC_60,
        CBmold_300,
        CBmold_800,
        UNKNOWN = 99
    };
}
