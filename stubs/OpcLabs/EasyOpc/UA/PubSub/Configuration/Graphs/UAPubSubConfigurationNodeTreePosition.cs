// Stand-in for the SDK's position in the PubSub configuration tree.
namespace OpcLabs.EasyOpc.UA.PubSub.Configuration.Graphs
{
    /// <summary>A node of the configuration tree: its type, name (the text, for a comment) and element.</summary>
    public sealed class UAPubSubConfigurationNodeTreePosition
    {
        public UAPubSubConfigurationNodeTreePosition(UAPubSubConfigurationTreeNodeTypes nodeType, string name, object? element)
        {
            NodeType = nodeType;
            Name = name;
            Element = element;
        }

        public UAPubSubConfigurationTreeNodeTypes NodeType { get; }

        public string Name { get; }

        /// <summary>The configuration element; for a dataset folder, its path; null for a comment.</summary>
        public object? Element { get; }

        public override string ToString() => $"{NodeType}: {Name}";
    }
}
