using System;
using System.Net.Sockets;
using Unity;
using Unity.Resolution;
using welveTo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace welveTo.Tests
{
    /// <summary>
    /// Starts the server once, joined by welveToContainer and resolved as the console program does,
    /// on the default loopback-reachable ports of the test's welveTo.config.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>The settings the server reads, for the clients' ports.</summary>
        public static readonly IConfig Config = new Config(null, "welveTo.config");

        public UnityContainer Container { get; }
        public ICore Core { get; }

        public ServerFixture()
        {
            // Each run starts with an empty data store.
            System.IO.File.Delete(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "welveTo.db"));
            Container = welveToContainer.RegisterContainer(new UnityContainer());
            Core = Container.Resolve<ICore>(new ParameterOverride("id", "Core"),
                new ParameterOverride("controllerSocketFactory", Container.Resolve<Func<Socket, IClientConnection>>("ControllerSocketFactory")),
                new ParameterOverride("terminalWebSocketFactory", Container.Resolve<Func<IWebSocketSession, IClientConnection>>("TerminalWebSocketFactory")),
                new ParameterOverride("icsListenerFactory", Container.Resolve<Func<IListener>>("ControllerListenerFactory")),
                new ParameterOverride("icsTerminalWsListenerFactory", Container.Resolve<Func<IListener>>("TerminalWsListenerFactory")),
                new ParameterOverride("icsOpcUaListenerFactory", Container.Resolve<Func<IListener>>("OpcUaListenerFactory")));
            if (!Core.Run())
                throw new InvalidOperationException("The server failed to start.");
        }

        public void Dispose()
        {
            Core.Shutdown();
            Container.Dispose();
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
