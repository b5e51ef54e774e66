/*
 * Builds the Unity dependency-injection container for the application. It first sets up log4net
 * from a file beside the assembly, then loads Config once and registers it as a singleton. After
 * that it registers listeners, connections, message headers, controllers, terminals, queues and
 * services. Many types are paired with a Func factory that resolves a named registration at call
 * time and passes runtime arguments (a socket, a WebSocket session, header bytes, an IP and port)
 * through ParameterOverride, so callers can create instances later. Services and Core get
 * container-controlled lifetime, one shared instance per container; the others are built fresh on
 * each resolve.
 */
using EventBrokerExtension;
using iChen.Analytics;
using iChen.OpenProtocol;
using iChen.Persistence;
using welveTo.Services;
using Unity;
using Unity.Injection;
using Unity.Lifetime;
using Unity.Resolution;
using System;
using System.Collections.Generic;
using System.Net.Sockets;


namespace welveTo
{
    public static class welveToContainer
    {
        /// <summary>
        /// Always returns a freshly built container, which is the one callers must keep and resolve
        /// from.
        /// </summary>
        public static UnityContainer RegisterContainer(UnityContainer container)
        {
            container = new UnityContainer();
            // Logging is configured before any registration so FileLog instances created below
            // already have log4net set up; the config file is found next to the assembly holding
            // FileLog.
            log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(FileLog).Assembly.Location), "log4net.config")));

            // Core singleton elements
            IConfig config = new Config(null, "welveTo" + ".config");
            // The extensions are added before any registration so they apply to everything
            // resolved later. Each ParameterOverride name ("sock", "session", "header", "ip",
            // "port") must match the constructor parameter name of the resolved type, or the
            // override is ignored. Names such as "ControllerListener" or "Deserialize" tie each
            // factory to its named registration, so renaming one side breaks the other. The two
            // MsgHeader registrations pick different constructors, one with only a logger and one
            // also taking the header bytes.
            container
                .AddNewExtension<LoggingExtension>()
                .AddNewExtension<SimpleEventBrokerExtension>()
                .RegisterInstance<IConfig>(config, new ContainerControlledLifetimeManager())

                .RegisterType<IListener, ControllerSocketListener>("ControllerListener")
                .RegisterType<Func<IListener>>("ControllerListenerFactory", new InjectionFactory(c => new Func<IListener>(() => c.Resolve<IListener>("ControllerListener"))))
                .RegisterType<IClientConnection, ControllerSocket>("Controller")
                .RegisterType<Func<Socket, IClientConnection>>("ControllerSocketFactory", new InjectionFactory(c => new Func<Socket, IClientConnection>((x) => c.Resolve<IClientConnection>("Controller", new ParameterOverride("sock", x)))))
                .RegisterType<IMsgHeader, MsgHeader>("New", new InjectionConstructor(new InjectionParameter<ILogger>(new FileLog(typeof(MsgHeader)))))
                .RegisterType<IMsgHeader, MsgHeader>("Deserialize", new InjectionConstructor(new InjectionParameter<ILogger>(new FileLog(typeof(MsgHeader))), typeof(byte[])))
                .RegisterType<Func<byte[], IMsgHeader>>(new InjectionFactory(c => new Func<byte[], IMsgHeader>((x) => c.Resolve<IMsgHeader>("Deserialize", new ParameterOverride("header", x)))))
                .RegisterType<MsgHeader>("New", new InjectionConstructor(new InjectionParameter<ILogger>(new FileLog(typeof(MsgHeader)))))
                .RegisterType<Func<IMsgHeader>>(new InjectionFactory(c => new Func<IMsgHeader>(() => c.Resolve<IMsgHeader>("New"))))
                .RegisterType<IController, Controller>()
                .RegisterType<Func<string, int, IController>>(new InjectionFactory(c => new Func<string, int, IController>((x, y) => c.Resolve<IController>(new ParameterOverride("ip", x), new ParameterOverride("port", y)))))

                .RegisterType<IPersistentDataStore, MockPersistentDataStore>()

                .RegisterType<IPriorityQueue<RecvMsgEventArgs>, PriorityQueue<RecvMsgEventArgs>>()
                .RegisterType<IPriorityQueue<SendMsgEventArgs>, PriorityQueue<SendMsgEventArgs>>()

                .RegisterType<IListener, TerminalWebSocketListener>("TerminalWsListener")
                .RegisterType<Func<IListener>>("TerminalWsListenerFactory", new InjectionFactory(c => new Func<IListener>(() => c.Resolve<IListener>("TerminalWsListener"))))
                .RegisterType<IClientConnection, TerminalWebSocket>("Terminal")
                .RegisterType<Func<IWebSocketSession, IClientConnection>>("TerminalWebSocketFactory", new InjectionFactory(c => new Func<IWebSocketSession, IClientConnection>((x) => c.Resolve<IClientConnection>("Terminal", new ParameterOverride("session", x)))))
                .RegisterType<ITerminal, Terminal>()
                .RegisterType<Func<string, int, ITerminal>>(new InjectionFactory(c => new Func<string, int, ITerminal>((x, y) => c.Resolve<ITerminal>(new ParameterOverride("ip", x), new ParameterOverride("port", y)))))
                .RegisterType<IListener, OpcUaServer>("OpcUaListener")
                .RegisterType<Func<IListener>>("OpcUaListenerFactory", new InjectionFactory(c => new Func<IListener>(() => c.Resolve<IListener>("OpcUaListener"))))

                .RegisterType<IDataStoreService, DataStoreService>(new ContainerControlledLifetimeManager())
                .RegisterType<IUserService, UserService>(new ContainerControlledLifetimeManager())
                .RegisterType<ICloudStoreService, CloudStoreService>(new ContainerControlledLifetimeManager())
                .RegisterType<IConfigService, ConfigService>(new ContainerControlledLifetimeManager())
                .RegisterType<ICacheService, CacheService>(new ContainerControlledLifetimeManager())
                .RegisterType<ITextService, TextService>(new ContainerControlledLifetimeManager())
                .RegisterType<ICore, Core>(new ContainerControlledLifetimeManager())
                ;

            /* distinguish between cloud and in-memory cache storage */
            if (config.EnableCloudCache)
                container.RegisterType<ISharedCache, CloudSharedCache>(new ContainerControlledLifetimeManager());
            else
                container.RegisterType<ISharedCache, InMemorySharedCache>(new ContainerControlledLifetimeManager());

            // ISharedCache is already bound above, to CloudSharedCache when CloudCache_Connection
            // is non-empty and otherwise to InMemorySharedCache; the setting is read once, so
            // changing it needs a new container.
            return container;
        }
    }
}
