// Stand-in for the commercial OPC UA SDK (Opc.UaFx), which can't be had: the node types, kept as a
// plain in-memory tree (each node knows its parent and children). Nothing here is published on a
// network.

using System;
using System.Collections.Generic;

namespace Opc.UaFx
{
    public interface IOpcNode
    {
        /// <summary>Name used in paths (see OpcNodeManager.FindNode).</summary>
        string Name { get; }

        string DisplayName { get; }

        IOpcNode Parent { get; }

        IReadOnlyList<IOpcNode> Children { get; }
    }

    /// <summary>
    /// A node name in a namespace. Get(displayName, value, id) keeps all three; Value is the name
    /// used in paths.
    /// </summary>
    public sealed class OpcName
    {
        public OpcName(string value, int namespaceIndex)
        {
            Value = value;
            DisplayName = value;
            NamespaceIndex = namespaceIndex;
        }

        public string Value { get; }
        public string DisplayName { get; private set; }
        public string Identifier { get; private set; }
        public int NamespaceIndex { get; }

        public static OpcName Get(string displayName, string value, string identifier)
        {
            return new OpcName(value, 0) { DisplayName = displayName, Identifier = identifier };
        }

        public override string ToString() { return Value; }
    }

    public sealed class OpcNodeId
    {
        public OpcNodeId(object value) { Value = value; }

        public object Value { get; }

        public override string ToString() { return Value?.ToString(); }
    }

    public static class OpcObjectTypes
    {
        public static readonly OpcNodeId ObjectsFolder = new OpcNodeId("ObjectsFolder");
    }

    /// <summary>
    /// What OpcNodeManager.SystemContext gives; ApplyChanges takes it and needs nothing from it.
    /// </summary>
    public sealed class OpcContext
    {
    }

    [Flags]
    public enum OpcAccessLevel
    {
        None = 0,
        CurrentRead = 1,
        CurrentWrite = 2,
    }

    [Flags]
    public enum OpcAttributeWriteAccess
    {
        None = 0,
    }

    public abstract class OpcNode : IOpcNode
    {
        private readonly List<IOpcNode> children = new List<IOpcNode>();

        /// <summary>
        /// The node becomes a child of parent (if any). A child with the same Name there is
        /// replaced, as a node with the same id would be.
        /// </summary>
        protected OpcNode(OpcNode parent, OpcName name)
        {
            Name = name.Value;
            DisplayName = name.DisplayName;
            Parent = parent;

            if (parent != null)
            {
                lock (parent.children)
                {
                    parent.children.RemoveAll(c => c.Name == Name);
                    parent.children.Add(this);
                }
            }
        }

        public string Name { get; }
        public string DisplayName { get; }
        public IOpcNode Parent { get; }

        public IReadOnlyList<IOpcNode> Children
        {
            get { lock (children) return children.ToArray(); }
        }

        /// <summary>
        /// Nothing to publish here: values are read straight from the nodes.
        /// </summary>
        public void ApplyChanges(OpcContext context, bool recursive = false)
        {
        }

        public override string ToString() { return Name; }
    }

    public class OpcFolderNode : OpcNode
    {
        public OpcFolderNode(OpcName name) : base(null, name) { }

        public OpcFolderNode(OpcNode parent, OpcName name) : base(parent, name) { }

        public OpcFolderNode(OpcNode parent, string name) : base(parent, new OpcName(name, 0)) { }
    }

    public class OpcDataVariableNode<T> : OpcNode
    {
        public OpcDataVariableNode(OpcNode parent, string name, T value) : this(parent, new OpcName(name, 0), value) { }

        public OpcDataVariableNode(OpcNode parent, OpcName name, T value) : base(parent, name)
        {
            Value = value;
        }

        public T Value { get; set; }
        public string Description { get; set; }

        public OpcAccessLevel AccessLevel { get; set; } = OpcAccessLevel.CurrentRead | OpcAccessLevel.CurrentWrite;
        public OpcAccessLevel UserAccessLevel { get; set; } = OpcAccessLevel.CurrentRead | OpcAccessLevel.CurrentWrite;
        public OpcAttributeWriteAccess WriteAccess { get; set; }
        public OpcAttributeWriteAccess UserWriteAccess { get; set; }
    }
}
