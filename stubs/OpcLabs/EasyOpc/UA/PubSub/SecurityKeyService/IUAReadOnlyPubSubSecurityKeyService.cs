// Stand-in for the SDK's read-only PubSub security key service (SKS, OPC UA Part 14, 8.3): its interface and arguments.
using System.Collections.ObjectModel;
using OpcLabs.BaseLib.Collections.Specialized;
using OpcLabs.BaseLib.Graphs;
using OpcLabs.BaseLib.Security.KeyManagement;
using OpcLabs.BaseLib.Security.KeyManagement.Configuration;
using OpcLabs.EasyOpc.UA.PubSub.SecurityKeyService.Graphs;

namespace OpcLabs.EasyOpc.UA.PubSub.SecurityKeyService
{
    /// <summary>The security groups of a security key service (in folders), and the keys of each group.</summary>
    public interface IUAReadOnlyPubSubSecurityKeyService
    {
        KeyedCollection<string, SecurityGroupElement> BrowseSecurityGroups(IReadOnlyList<string> securityGroupFolderPath,
            bool recursive);

        ITreeTraversable<UAPubSubSecurityKeyServiceNodeTreePosition> BrowseTree(UAPubSubSecurityKeyServiceTreeNodeTypes treeNodeTypes);

        /// <summary>A null folder path: the group wherever it is (its id is unique in the service).</summary>
        SecurityGroupElement GetSecurityGroupElement(string securityGroupId, IReadOnlyList<string>? securityGroupFolderPath);

        SecurityKeysInfo GetSecurityKeys(UAGetSecurityKeysArguments arguments);

        StringCollection ListSecurityGroupFolderNames(IReadOnlyList<string> securityGroupFolderPath);

        StringCollection ListSecurityGroupIds(IReadOnlyList<string> securityGroupFolderPath, bool recursive);
    }

    /// <summary>The arguments of GetSecurityKeys.</summary>
    public class UAGetSecurityKeysArguments
    {
        public string SecurityGroupId { get; set; } = "";

        /// <summary>0 for the current token.</summary>
        public uint StartingTokenId { get; set; }

        public uint RequestedKeyCount { get; set; }
    }

    [Flags]
    public enum UAPubSubSecurityKeyServiceTreeNodeTypes
    {
        SecurityGroupFolder = 1,
        SecurityGroup = 2,
        ObjectsChildren = SecurityGroupFolder | SecurityGroup,
    }
}

namespace OpcLabs.EasyOpc.UA.PubSub.SecurityKeyService.Graphs
{
    /// <summary>A node of the security key service tree: its type, name and element (a folder's path, a group's element).</summary>
    public sealed class UAPubSubSecurityKeyServiceNodeTreePosition(UAPubSubSecurityKeyServiceTreeNodeTypes nodeType, string name,
        object? element)
    {
        public UAPubSubSecurityKeyServiceTreeNodeTypes NodeType { get; } = nodeType;

        public string Name { get; } = name;

        public object? Element { get; } = element;

        public override string ToString() => $"{NodeType}: {Name}";
    }
}

namespace OpcLabs.EasyOpc.UA.PubSub.SecurityKeyService.Extensions
{
    // The operations of the security key service are instance members of IUAReadOnlyPubSubSecurityKeyService.
    internal static class NamespaceMarker { }
}
