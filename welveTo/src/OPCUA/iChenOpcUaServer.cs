/*
 * OPC UA server on the given address and node manager, whose server info comes from its runtime
 * type's assembly.
 */
namespace welveTo.OPCUA {
    using Opc.UaFx.Server;

    public class iChenOpcUaServer : OpcServer {
        public iChenOpcUaServer(string address, OpcNodeManager nodeManager)
            : base(address, nodeManager) {
        }

        protected override OpcServerInfo GetInfoCore() {
            return OpcServerInfo.FromAssembly(this.GetType().Assembly);
        }
    }
}
