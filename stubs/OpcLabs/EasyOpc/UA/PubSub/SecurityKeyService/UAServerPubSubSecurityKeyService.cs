// Stand-in for the SDK's access to the security key service of an OPC UA server (Part 14, 8.3 and 9.1.4): its security
// groups (browsed in the SecurityGroups folder of the PublishSubscribe object) and its GetSecurityKeys method.
using System.Collections.ObjectModel;
using OpcLabs.BaseLib.Collections.Specialized;
using OpcLabs.BaseLib.Graphs;
using OpcLabs.BaseLib.Navigation;
using OpcLabs.BaseLib.Security.KeyManagement;
using OpcLabs.BaseLib.Security.KeyManagement.Configuration;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.OperationModel;
using OpcLabs.EasyOpc.UA.PubSub.InformationModel;
using OpcLabs.EasyOpc.UA.PubSub.SecurityKeyService.Graphs;
using OpcLabs.EasyOpc.UA.PubSub.Server;

namespace OpcLabs.EasyOpc.UA.PubSub.SecurityKeyService
{
    /// <summary>Security groups keyed by their ids.</summary>
    public sealed class SecurityGroupElementCollection : KeyedCollection<string, SecurityGroupElement>
    {
        protected override string GetKeyForItem(SecurityGroupElement item) => item.SecurityGroupId;
        public override string ToString() => string.Join(", ", Items.Select(i => i.SecurityGroupId));
    }

    /// <summary>
    /// The security key service of a server. Each operation opens a session, reads what it needs (the groups and their
    /// folders, or the keys) and closes it. Folder paths are paths of folder names below SecurityGroups.
    /// </summary>
    internal sealed class UAServerPubSubSecurityKeyService : IUAReadOnlyPubSubSecurityKeyService
    {
        private readonly UAEndpointDescriptor _endpointDescriptor;

        public UAServerPubSubSecurityKeyService(UAEndpointDescriptor endpointDescriptor) => _endpointDescriptor = endpointDescriptor;

        public KeyedCollection<string, SecurityGroupElement> BrowseSecurityGroups(IReadOnlyList<string> securityGroupFolderPath, bool recursive)
        {
            var result = new SecurityGroupElementCollection();
            foreach (var group in GroupsUnder(ReadTree(), securityGroupFolderPath))
                if (recursive || group.SecurityGroupFolder.Count == securityGroupFolderPath.Count)
                    result.Add(group);
            return result;
        }

        public StringCollection ListSecurityGroupIds(IReadOnlyList<string> securityGroupFolderPath, bool recursive) =>
            new(BrowseSecurityGroups(securityGroupFolderPath, recursive).Select(g => g.SecurityGroupId));

        public StringCollection ListSecurityGroupFolderNames(IReadOnlyList<string> securityGroupFolderPath)
        {
            var tree = ReadTree();
            GroupsUnder(tree, securityGroupFolderPath);
            return new(tree.Folders.Where(f => f.Length == securityGroupFolderPath.Count + 1 && BrowsePath.StartsWith(f, securityGroupFolderPath))
                .Select(f => f[^1]));
        }

        /// <summary>The group of the id, found by the server's GetSecurityGroup; a folder path given must be the group's.</summary>
        public SecurityGroupElement GetSecurityGroupElement(string securityGroupId, IReadOnlyList<string>? securityGroupFolderPath)
        {
            using var session = UAPubSubServerSession.Open(_endpointDescriptor);
            RequireService(session);
            session.Call(UAPubSubServerSession.PublishSubscribeId, new UANodeId(UAPubSubModel.GetSecurityGroup), securityGroupId);
            var group = ReadTree(session).Groups.First(g => g.SecurityGroupId == securityGroupId);
            return securityGroupFolderPath is null || group.SecurityGroupFolder.SequenceEqual(securityGroupFolderPath) ? group
                : throw new KeyNotFoundException($"The security group \"{securityGroupId}\" is not in the folder " +
                                                 $"{BrowsePath.Format(securityGroupFolderPath)}; it is in {BrowsePath.Format(group.SecurityGroupFolder)}.");
        }

        public SecurityKeysInfo GetSecurityKeys(UAGetSecurityKeysArguments arguments)
        {
            using var session = UAPubSubServerSession.Open(_endpointDescriptor);
            RequireService(session);
            var outputs = session.Call(UAPubSubServerSession.PublishSubscribeId, new UANodeId(UAPubSubModel.GetSecurityKeys),
                arguments.SecurityGroupId, arguments.StartingTokenId, arguments.RequestedKeyCount);
            return new SecurityKeysInfo
            {
                SecurityPolicyUri = (string)outputs[0]!, FirstTokenId = (uint)outputs[1]!, Keys = (byte[][]?)outputs[2] ?? [],
                TimeToNextKey = TimeSpan.FromMilliseconds((double)outputs[3]!), KeyLifetime = TimeSpan.FromMilliseconds((double)outputs[4]!),
            };
        }

        /// <summary>
        /// The tree of folders and groups. A node of a type not asked for is left out, and its children take its place.
        /// </summary>
        public ITreeTraversable<UAPubSubSecurityKeyServiceNodeTreePosition> BrowseTree(UAPubSubSecurityKeyServiceTreeNodeTypes treeNodeTypes)
        {
            var tree = ReadTree();
            IEnumerable<UAPubSubSecurityKeyServiceNodeTreePosition> Children(IReadOnlyList<string> folder) =>
                tree.Folders.Where(f => f.Length == folder.Count + 1 && BrowsePath.StartsWith(f, folder))
                    .Select(f => new UAPubSubSecurityKeyServiceNodeTreePosition(UAPubSubSecurityKeyServiceTreeNodeTypes.SecurityGroupFolder, f[^1], f))
                    .Concat(tree.Groups.Where(g => g.SecurityGroupFolder.SequenceEqual(folder))
                        .Select(g => new UAPubSubSecurityKeyServiceNodeTreePosition(UAPubSubSecurityKeyServiceTreeNodeTypes.SecurityGroup, g.SecurityGroupId, g)));
            IEnumerable<UAPubSubSecurityKeyServiceNodeTreePosition> Shown(IEnumerable<UAPubSubSecurityKeyServiceNodeTreePosition> nodes) =>
                nodes.SelectMany(node => (node.NodeType & treeNodeTypes) != 0 ? [node]
                    : node.Element is string[] folder ? Shown(Children(folder)) : []);
            return new DelegatingTreeTraversable<UAPubSubSecurityKeyServiceNodeTreePosition>(Shown(Children([])),
                node => node.Element is string[] folder ? Shown(Children(folder)) : []);
        }

        private static void RequireService(UAPubSubServerSession session)
        {
            if (!UAPubSubServerSession.HasSecurityKeyServiceModel(session.RequirePublishSubscribeChildren()))
                throw new UAException("BadNotSupported", $"The server at {session.EndpointDescriptor} has no security key service.");
        }

        /// <summary>The folders (paths) and groups below the SecurityGroups folder of the server, in a session of their own.</summary>
        private (List<string[]> Folders, List<SecurityGroupElement> Groups) ReadTree()
        {
            using var session = UAPubSubServerSession.Open(_endpointDescriptor);
            RequireService(session);
            return ReadTree(session);
        }

        /// <summary>The folders (paths) and groups below the SecurityGroups folder, in a session that has checked the service.</summary>
        private static (List<string[]> Folders, List<SecurityGroupElement> Groups) ReadTree(UAPubSubServerSession session)
        {
            var tree = (Folders: new List<string[]>(), Groups: new List<SecurityGroupElement>());
            void Read(UANodeId folderId, string[] path)
            {
                foreach (var child in session.Children(folderId)!)
                    if (child.TypeDefinitionId == UAPubSubModel.SecurityGroupFolderType)
                    {
                        tree.Folders.Add([.. path, child.Name]);
                        Read(child.NodeId, [.. path, child.Name]);
                    }
                    else if (child.TypeDefinitionId == UAPubSubModel.SecurityGroupType)
                    {
                        var properties = session.ReadProperties(session.Children(child.NodeId)!);
                        tree.Groups.Add(new SecurityGroupElement
                        {
                            Name = child.Name, SecurityGroupFolder = path, SecurityGroupId = (string)properties["SecurityGroupId"]!,
                            SecurityPolicyUri = (string)properties["SecurityPolicyUri"]!,
                            KeyLifetime = TimeSpan.FromMilliseconds((double)properties["KeyLifetime"]!),
                            MaxFutureKeyCount = (uint)properties["MaxFutureKeyCount"]!, MaxPastKeyCount = (uint)properties["MaxPastKeyCount"]!,
                        });
                    }
            }
            Read(new UANodeId(UAPubSubModel.SecurityGroups), []);
            return tree;
        }

        /// <summary>The groups in the folder or below it; throws when there is no such folder.</summary>
        private static List<SecurityGroupElement> GroupsUnder((List<string[]> Folders, List<SecurityGroupElement> Groups) tree,
            IReadOnlyList<string> folder) =>
            folder.Count == 0 || tree.Folders.Any(f => f.SequenceEqual(folder))
                ? tree.Groups.Where(g => BrowsePath.StartsWith(g.SecurityGroupFolder, folder)).ToList()
                : throw new KeyNotFoundException($"There is no security group folder {BrowsePath.Format(folder)}.");
    }
}
