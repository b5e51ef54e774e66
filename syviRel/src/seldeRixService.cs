/*
 * Runs a core server as a Windows service. OnStart builds a Unity container, resolves ICore with
 * named connection and listener factories, and starts it. OnStop shuts the core down and disposes
 * the container, so it depends on state set by OnStart.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using welveTo;
using Unity;
using Unity.Resolution;

namespace syviRel
{
	public class seldeRixService : ServiceBase
	{
		private UnityContainer container = null;
		private ICore               core = null;
		private IContainer components = null;
		
		static void Main() => ServiceBase.Run(new seldeRixService());

		public seldeRixService()
		{
			InitializeComponent();
		}
		
		protected override void OnStart(string[] args)
		{
			container = new UnityContainer();
			// The container returned by RegisterContainer replaces the local one, so later
			// resolves use whatever it returns.
			container = welveToContainer.RegisterContainer( container);
			// Each ParameterOverride supplies an ICore constructor argument by parameter name, and
			// each factory is itself resolved from the container by its registration name.
			this.core =
				container.Resolve<ICore>(
					new ParameterOverride("id", "Core"),
					new ParameterOverride(
						"controllerSocketFactory",
						container.Resolve<Func<System.Net.Sockets.Socket,IClientConnection>>(
							"ControllerSocketFactory")),
					new ParameterOverride(
						"terminalWebSocketFactory",
						container.Resolve<Func<IWebSocketSession,IClientConnection>>(
							"TerminalWebSocketFactory")),
					new ParameterOverride(
						"icsListenerFactory",
						container.Resolve<Func<IListener>>(
							"ControllerListenerFactory")),
					new ParameterOverride(
						"icsTerminalWsListenerFactory",
						container.Resolve<Func<IListener>>(
							"TerminalWsListenerFactory")),
					new ParameterOverride(
						"icsOpcUaListenerFactory",
						container.Resolve<Func<IListener>>(
							"OpcUaListenerFactory")));
		
			// Throwing here makes the service control manager report the start as failed.
			if( !core.Run())
				throw new ApplicationException("Server failed to run.");
		}
		
		protected override void OnStop()
		{
			// The core is shut down before the container that supplied it is disposed.
			core.Shutdown();
			core = null;
			container.Dispose();
			container = null;
		}
		
		protected override void OnShutdown()
		{
			this.OnStop();
			base.OnShutdown();
		}
		
		protected override void Dispose( bool disposing)
		{
			if( disposing && (components != null))
			{
				components.Dispose();
			}
			
			base.Dispose( disposing);
		}
		
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.ServiceName = "Service1";
		}
	}
}
