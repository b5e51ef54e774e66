/*
 * Declares a terminal with its version, IP and port, session ID, organization ID and OpenProtocol
 * Filters, plus Initialize and HandleReconnect calls.
 */
using System;

using Utils;
using iChen.OpenProtocol;

namespace welveTo {
    public interface ITerminal {
        Version Version { get; }
        string IP { get; }
        int Port { get; }
        uint SessionId { get; }
        string OrgId { get; }
        Filters Filters { get; }

        void Initialize();
        void HandleReconnect();
    }
}
