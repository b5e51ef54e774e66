using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Unity;
using Unity.Resolution;
using welveTo;

namespace iChenConsole
{
  class Console
  {
    static void Main(string[] args)
    {
      // The version is read from the assembly that defines Core, not from this executable, so it
      // follows whichever library supplies the server.
      System.Console.WriteLine(String.Format("iChen Server 4.0 (version {0})", typeof(Core).Assembly.GetName().Version));                                                                       
      System.Console.WriteLine(FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).LegalCopyright.Replace("©", "(c)"));                                                          
      // IntPtr is 4 bytes in a 32-bit process and 8 in a 64-bit one, so multiplying by 8 prints 32
      // or 64.
      System.Console.WriteLine(String.Format("{0}-bit process", Marshal.SizeOf(typeof(IntPtr)) * 8));                                                                                            
      System.Console.WriteLine();                                                                                                                                                                
      System.Console.WriteLine("Starting server...");                                                                                                                                            
      UnityContainer container = new UnityContainer();                                                                                                                                           
      // RegisterContainer returns a container, and that returned instance is the one used from
      // here on.
      container = welveToContainer.RegisterContainer(container);                                                                                                                             
      // Each ParameterOverride name must match a constructor parameter name of the type registered
      // for ICore. The factories are fetched by registration name, such as
      // "ControllerSocketFactory", so those names must match what RegisterContainer registered.
      ICore server = container.Resolve<ICore>(new ParameterOverride("id", "Core"), // we just have one Core: "Core"
                                 new ParameterOverride("controllerSocketFactory", container.Resolve<Func<System.Net.Sockets.Socket, IClientConnection>>("ControllerSocketFactory")),
                                 new ParameterOverride("terminalWebSocketFactory", container.Resolve<Func<IWebSocketSession, IClientConnection>>("TerminalWebSocketFactory")),
                                 new ParameterOverride("icsListenerFactory", container.Resolve<Func<IListener>>("ControllerListenerFactory")),
                                 new ParameterOverride("icsTerminalWsListenerFactory", container.Resolve<Func<IListener>>("TerminalWsListenerFactory")),
                                 new ParameterOverride("icsOpcUaListenerFactory", container.Resolve<Func<IListener>>("OpcUaListenerFactory")));
      // Run reports success as a bool; either way the program goes on to wait for Enter before
      // tearing down.
      if (server.Run())                                                                                                                                                                          
      {                                                                                                                                                                                          
        System.Console.WriteLine("The server has started!");                                                                                                                                    
        System.Console.WriteLine("\nPress Enter to Shut down...");                                                                                                                               
      }                                                                                                                                                                                          
      else                                                                                                                                                                                       
      {                                                                                                                                                                                          
        System.Console.WriteLine("The server failed to start!");                                                                                                                                 
        System.Console.WriteLine("\nPress Enter to Quit...");                                                                                                                                    
      }                                                                                                                                                                                          
      // Blocks the main thread, which keeps the process alive while the server runs.
      System.Console.ReadLine();                                                                                                                                                                 
      // Shutdown is called even when Run returned false, so it runs after both successful and
      // failed starts.
      server.Shutdown();                                                                                                                                                                         
      // The container is disposed last, after the server has stopped, so objects it manages stay
      // alive until Shutdown has returned.
      container.Dispose();                                                                                                                                                                       
    }
  }
}
