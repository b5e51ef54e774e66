/*
 * String names for the events passed between the server, client sockets, terminal WebSockets and
 * OPC UA connections.
 */
namespace welveTo
{
    public static class Constants
    {
        public static class Events
        {
            // Server events
            public const string NewClientConnection = "NewClientConnection";
            public const string ClientDisconnect = "ClientDisconnect";
            public const string ClientTimeout = "ClientTimeout";
            /// <summary>
            /// The constant's name and its value differ here and for ControllerSocketRecvMsg, so
            /// anything matching on the raw string must use the value, not the name.
            /// </summary>
            public const string UpdateControllerInfo = "NewControllerInfo";
            public const string UpdateControllerSetting = "UpdateControllerSetting";
            public const string ControllerCycleData = "ControllerCycleData";
            public const string ControllerAlarm = "ControllerAlarm";
            public const string ControllerSocketRecvMsg = "ClientSocketRecvMsg";
            public const string InMessageToClient = "InMessageToClient";
            public const string ClientSendMsg = "ClientSendMsg";
            public const string OutMessageToClient = "OutMessageToClient";
            public const string ServerTimerTick = "ServerTimerTick";

            public const string NewWebSocketConnection = "NewWebSocketConnection";
            public const string TerminalWebSocketRecvMsg = "TerminalWebSocketRecvMsg";
            public const string WebSocketDisconnect = "WebSocketDisconnect";

            /// <summary>
            /// OPC UA session events, kept separate from the socket and WebSocket groups above.
            /// </summary>
            public const string NewOpcUaConnection = "NewOpcUaConnection";
            public const string OpcUaDisconnect = "OpcUaDisconnect";

        }
    }
}
