// Stand-in for the commercial OPC UA SDK (Opc.UaFx), which can't be had: a server object that
// holds its settings and, on Start, has its node manager build the node tree. It opens no port and
// speaks no OPC UA, so no client ever connects and no session events are raised.

using System;
using System.Collections.Generic;
using System.Reflection;

namespace Opc.UaFx.Server
{
    public class OpcServer : IDisposable
    {
        public OpcServer(string address, OpcNodeManager nodeManager)
        {
            Address = address;
            NodeManager = nodeManager;
            Configuration.ServerConfiguration.BaseAddresses.Add(address);
        }

        public string Address { get; }
        public OpcNodeManager NodeManager { get; }
        public OpcApplicationConfiguration Configuration { get; } = new OpcApplicationConfiguration();
        public OpcServerSecurity Security { get; } = new OpcServerSecurity();

        /// <summary>Set by Start, from GetInfoCore.</summary>
        public OpcServerInfo Info { get; private set; }

        public bool IsRunning { get; private set; }

#pragma warning disable CS0067 // never raised: there are no clients
        public event EventHandler<OpcSessionEventArgs> SessionCreated;
        public event EventHandler<OpcSessionEventArgs> SessionClosing;
#pragma warning restore CS0067

        protected virtual OpcServerInfo GetInfoCore()
        {
            return OpcServerInfo.FromAssembly(GetType().Assembly);
        }

        /// <summary>
        /// Has the node manager create its nodes and holds them. Exceptions from CreateNodes pass
        /// through.
        /// </summary>
        public void Start()
        {
            if (IsRunning)
                return;

            Info = GetInfoCore();

            OpcNodeReferenceCollection references = new OpcNodeReferenceCollection();
            foreach (IOpcNode node in NodeManager.CallCreateNodes(references))
                NodeManager.AddNode(node);

            IsRunning = true;
        }

        /// <summary>
        /// Stop only clears IsRunning in this stub, while the SDK's server also shuts its endpoints
        /// and ends its sessions; the nodes added by Start stay with the node manager.
        /// </summary>
        public void Stop()
        {
            IsRunning = false;
        }

        public void Dispose()
        {
            Stop();
        }
    }

    public class OpcApplicationConfiguration
    {
        public string ApplicationName { get; set; }
        public OpcServerConfiguration ServerConfiguration { get; } = new OpcServerConfiguration();
    }

    public class OpcServerConfiguration
    {
        public List<string> BaseAddresses { get; } = new List<string>();
    }

    public class OpcServerSecurity
    {
        public List<OpcSecurityPolicy> Policies { get; } = new List<OpcSecurityPolicy>();
    }

    public enum OpcSecurityMode
    {
        None,
        Sign,
        SignAndEncrypt,
    }

    public enum OpcSecurityAlgorithm
    {
        Basic128Rsa15,
        Basic256,
        Basic256Sha256,
    }

    public class OpcSecurityPolicy
    {
        public OpcSecurityPolicy(OpcSecurityMode mode, OpcSecurityAlgorithm algorithm, int level)
        {
            Mode = mode;
            Algorithm = algorithm;
            Level = level;
        }

        public OpcSecurityMode Mode { get; }
        public OpcSecurityAlgorithm Algorithm { get; }
        public int Level { get; }
    }

    public class OpcServerInfo
    {
        public string Name { get; private set; }
        public string Version { get; private set; }

        public static OpcServerInfo FromAssembly(Assembly assembly)
        {
            AssemblyName name = assembly.GetName();
            return new OpcServerInfo { Name = name.Name, Version = name.Version?.ToString() };
        }
    }

    public class OpcSession
    {
        public OpcSession(OpcNodeId id)
        {
            Id = id;
        }

        public OpcNodeId Id { get; }
        public bool IsActive { get; private set; } = true;

        public void Close()
        {
            IsActive = false;
        }
    }

    public class OpcSessionEventArgs : EventArgs
    {
        public OpcSessionEventArgs(OpcSession session)
        {
            Session = session;
        }

        public OpcSession Session { get; }
    }
}
