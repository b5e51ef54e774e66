/*
 * Hosts an OPC UA server that publishes controller data through a node manager and reports client
 * sessions to the rest of the program. The constructor checks configuration and sets licensing.
 * Start builds and starts the server and only then stores it and its node manager, and Close shuts
 * down active sessions and clears both fields. Sessions are tracked in a dictionary as the server
 * raises created and closing events, and each one is announced through a published event.
 * Controller, setting, alarm and cycle-data events from the event broker are forwarded to the node
 * manager and are dropped while no server is running.
 */
using welveTo.Services;
using Opc.UaFx;
using Opc.UaFx.Server;
using SimpleEventBroker;
using System;
using System.Collections.Generic;
using System.Net;

namespace welveTo
{
    /// <summary>
    /// Used as the session type carried in the connection and disconnection event arguments.
    /// </summary>
    public interface IOpcUaSession { }

    public class OpcUaSession : IOpcUaSession
    {
        private OpcSession session;

        public OpcUaSession(OpcSession session)
        {
            this.session = session;
        }
    }

    public class OpcUaServer : BaseDO, IListener, 
        ISubscriber<UpdateControllerEventArgs>, 
        ISubscriber<UpdateControllerSettingEventArgs>,
        ISubscriber<ControllerAlarmEventArgs>,
        ISubscriber<ControllerCycleDataEventArgs>
    {
        public const string ServerInstance = "iChen/UA";
        public const string ServerName = "iChenOpcUaServer";

        private readonly IDataStoreService dataStore;
        private readonly ICacheService cacheService;

        private OpcServer opcUaServer;
        private OPCUA.ControllersNodeManager nodeManager;

        [Publishes("NewOpcUaConnection")]
        public event EventHandler<NewOpcUaConnectionEventArgs> NewOpcUaConnectionEvent;

        [Publishes("OpcUaDisconnect")]
        public event EventHandler<OpcUaDisconnectEventArgs> OpcUaDisconnectEvent;

        /// <summary>
        /// Keyed by session id text. Entries are added when a session is created and removed when
        /// it closes, and any still-active entries are closed by Close.
        /// </summary>
        private readonly IDictionary<string, OpcSession> opcUaSessions = new Dictionary<String, OpcSession>();

        /// <summary>
        /// Throws NotSupportedException when OPC UA is disabled in config, so the object exists
        /// only when the feature is on. The license key is set on the static Licenser, and
        /// certificates are created automatically when none exist.
        /// </summary>
        public OpcUaServer(ILogger log, IConfig config, IDataStoreService dataStoreService, ICacheService cacheService) : base(log)
        {
            if (!config.EnableOpcUa)
                throw new NotSupportedException("OPC UA is not enabled.");

            this.dataStore = dataStoreService;
            this.cacheService = cacheService;

            Licenser.LicenseKey = config.OpcUa_Key;
            OpcCertificateManager.AutoCreateCertificate = true;
        }

        public void Start(IPAddress ipAddress, int port)
        {
            string ipString = "localhost"; 

            log.Debug("OPC UA Server starting...");

            string tcpUrl = string.Format("opc.tcp://{0}:{1}/{2}", ipString, port, ServerInstance);
            log.Debug("TCP address: {0}", tcpUrl);
            var controllerList = new OPCUA.ControllersNodeManager(log, dataStore, cacheService);
            var server = new OPCUA.iChenOpcUaServer(tcpUrl, controllerList);
            server.Configuration.ApplicationName = ServerName;
            var baseAddresses = server.Configuration.ServerConfiguration.BaseAddresses;

            string httpUrl = string.Format("http://{0}:{1}/{2}", ipString, port+1, ServerInstance);
            log.Debug("HTTP address: {0}", httpUrl);
            baseAddresses.Add(httpUrl);

            string httpsUrl = string.Format("https://{0}:{1}/{2}", ipString, port+2, ServerInstance);
            log.Debug("HTTPS address: {0}", httpsUrl);
            baseAddresses.Add(httpsUrl);

            // Adds four policies, from no security up to signed and encrypted; the last argument
            // is each policy's level, from 0 to 3.
            server.Security.Policies.Add(new OpcSecurityPolicy(OpcSecurityMode.None, OpcSecurityAlgorithm.Basic128Rsa15, 0));
            server.Security.Policies.Add(new OpcSecurityPolicy(OpcSecurityMode.Sign, OpcSecurityAlgorithm.Basic256, 1));
            server.Security.Policies.Add(new OpcSecurityPolicy(OpcSecurityMode.Sign, OpcSecurityAlgorithm.Basic256Sha256, 2));
            server.Security.Policies.Add(new OpcSecurityPolicy(OpcSecurityMode.SignAndEncrypt, OpcSecurityAlgorithm.Basic256Sha256, 3));

            // Handlers are attached before Start so that sessions opened right after startup are
            // tracked.
            server.SessionCreated += OpcUaServer_SessionCreated;
            server.SessionClosing += OpcUaServer_SessionClosing;

            try
            {
                server.Start();
            }
            catch
            {
                server.Dispose();
                throw;
            }

            opcUaServer = server;
            nodeManager = controllerList;

            log.Info("OPC UA Server successfully started.");
        }

        /// <summary>
        /// Requires a successful Start, since opcUaServer is used without a null check.
        /// </summary>
        public void Close()
        {
            log.Debug("OPC UA Server stopping...");

            foreach (var session in opcUaSessions)
            {
                if (session.Value.IsActive)
                    session.Value.Close();
            }
            opcUaServer.Stop();
            opcUaServer.Dispose();
            opcUaServer = null;
            nodeManager = null;

            log.Info("OPC UA Server successfully stopped.");
        }

        private void OpcUaServer_SessionCreated(object sender, OpcSessionEventArgs e)
        {
            var opcSession = e.Session;
            // A repeated id replaces the earlier entry through the indexer rather than throwing.
            var sessionId = opcSession.Id.Value.ToString();
            opcUaSessions[sessionId] = opcSession;

            log.Info("New OPC UA Session {0} Connected.", sessionId);
            OnNewOpcUaConnectionEvent(new OpcUaSession(opcSession));
        }

        private void OpcUaServer_SessionClosing(object sender, OpcSessionEventArgs e)
        {
            var opcSession = e.Session;
            var sessionId = opcSession.Id.Value.ToString();
            // Only sessions recorded at creation raise a disconnect event, so a session is
            // announced as closed at most once.
            if (opcUaSessions.ContainsKey(sessionId))
            {
                log.Info("OPC UA Session {0} closed.", sessionId);
                opcUaSessions.Remove(sessionId);
                OnOpcUaDisconnectEvent(new OpcUaSession(opcSession));
            }
        }

        protected virtual void OnNewOpcUaConnectionEvent(IOpcUaSession session)
        {
            NewOpcUaConnectionEvent?.Invoke(this, 
                new NewOpcUaConnectionEventArgs { OpcUaSession = session });
        }

        protected virtual void OnOpcUaDisconnectEvent(IOpcUaSession session)
        {
            OpcUaDisconnectEvent?.Invoke(this,
                new OpcUaDisconnectEventArgs { OpcUaSession = session });
        }

        [SubscribesTo("NewControllerInfo")]
        public void HandleEvent(object sender, UpdateControllerEventArgs args)
        {
            // Blocks the broker's calling thread until the node manager has applied the update.
            nodeManager?.UpdateControllerAsync(args.Controller).Wait();
        }

        [SubscribesTo("UpdateControllerSetting")]
        public void HandleEvent(object sender, UpdateControllerSettingEventArgs args)
        {
            // The double value is narrowed to float for the node manager.
            nodeManager?.UpdateControllerSetting(args.SerialId, args.Field, (float)args.Value);
        }

        [SubscribesTo("ControllerAlarm")]
        public void HandleEvent(object sender, ControllerAlarmEventArgs args)
        {
            nodeManager?.UpdateControllerAlarm(args.SerialId, args.Alarm, args.State);
        }

        [SubscribesTo("ControllerCycleData")]
        public void HandleEvent(object sender, ControllerCycleDataEventArgs args)
        {
            // Each cycle-data entry is forwarded on its own, keyed by field name, with its value
            // narrowed to float.
            foreach (var e in args.Data)
            {
                nodeManager?.UpdateControllerCycleData(args.SerialId, e.Key, (float)e.Value);
            }
        }
    }
}
