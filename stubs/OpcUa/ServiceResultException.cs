// Stand-in for the commercial OPC UA SDK (Opc.UaFx), which can't be had: the one exception type
// welveTo catches (Core.cs).

using System;

namespace Opc.Ua
{
    public class ServiceResultException : Exception
    {
        public ServiceResultException() { }

        public ServiceResultException(string message) : base(message) { }
    }
}
