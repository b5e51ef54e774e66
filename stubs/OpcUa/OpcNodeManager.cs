// Stand-in for the commercial OPC UA SDK (Opc.UaFx), which can't be had: the node manager holds
// the nodes it is given in memory, and FindNode lets a caller walk to one by its path.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Opc.UaFx.Server
{
    /// <summary>
    /// Where the nodes from CreateNodes are to hang in the server's tree (e.g. under ObjectsFolder).
    /// </summary>
    public class OpcNodeReferenceCollection
    {
        private readonly List<KeyValuePair<IOpcNode, OpcNodeId>> references = new List<KeyValuePair<IOpcNode, OpcNodeId>>();

        public void Add(IOpcNode node, OpcNodeId target)
        {
            references.Add(new KeyValuePair<IOpcNode, OpcNodeId>(node, target));
        }
    }

    public class OpcNodeManager
    {
        private readonly List<IOpcNode> nodes = new List<IOpcNode>();

        public OpcNodeManager(string namespaceUri)
        {
            NamespaceUri = namespaceUri;
        }

        public string NamespaceUri { get; }

        /// <summary>
        /// Index of NamespaceUri in the server's namespace table (0 and 1 are the standard ones).
        /// </summary>
        public int DefaultNamespaceIndex { get { return 2; } }

        public OpcContext SystemContext { get; } = new OpcContext();

        /// <summary>
        /// Called once by OpcServer.Start; the nodes returned are added with AddNode.
        /// </summary>
        protected virtual IEnumerable<IOpcNode> CreateNodes(OpcNodeReferenceCollection references)
        {
            return Enumerable.Empty<IOpcNode>();
        }

        internal IEnumerable<IOpcNode> CallCreateNodes(OpcNodeReferenceCollection references)
        {
            return CreateNodes(references);
        }

        public void AddNode(IOpcNode node)
        {
            lock (nodes)
            {
                if (!nodes.Contains(node))
                    nodes.Add(node);
            }
        }

        /// <summary>
        /// Finds a node by the Names on its path, separated by '/', starting at a held node that has
        /// no parent, e.g. "Machines/1/SerialId". Returns null if there is none.
        /// </summary>
        public IOpcNode FindNode(string path)
        {
            string[] names = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (names.Length == 0)
                return null;

            IEnumerable<IOpcNode> level;
            lock (nodes)
                level = nodes.Where(n => n.Parent == null).ToArray();

            IOpcNode found = null;
            foreach (string name in names)
            {
                found = level.FirstOrDefault(n => n.Name == name);
                if (found == null)
                    return null;

                level = found.Children;
            }

            return found;
        }
    }
}
