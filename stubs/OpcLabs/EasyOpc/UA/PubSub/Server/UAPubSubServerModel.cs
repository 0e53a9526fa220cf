// Stand-in for the SDK's OPC UA server PubSub information model (Part 14, 9.1): the PublishSubscribe object with the
// configuration model, the configuration file node and the security key service, made from the server's settings.
using Microsoft.Extensions.Configuration;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.Engine;
using OpcLabs.EasyOpc.UA.NodeSpace;
using OpcLabs.EasyOpc.UA.OperationModel;
using OpcLabs.EasyOpc.UA.PubSub.Configuration;

namespace OpcLabs.EasyOpc.UA.PubSub.Server
{
    /// <summary>
    /// The node ids, browse names and settings that the server side and the client side share. Standard ids are those
    /// of the OPC UA NodeIds table; the configuration file node (a FileType object) is the server's own (namespace 1).
    /// </summary>
    internal static class UAPubSubModel
    {
        public const string ConfigurationFileSetting = "PubSubConfigurationFile";
        public const string SecurityGroupsSetting = "PubSubSecurityGroups";
        public const string KeyLifetimeSetting = "PubSubSecurityKeyLifetime";

        public const uint Server = 2253, PublishSubscribe = 14443, PublishSubscribeType = 14416;
        public const uint GetSecurityKeys = 15215, GetSecurityGroup = 15440, SecurityGroups = 15443;
        public const uint PublishedDataSets = 17371, SupportedTransportProfiles = 17481;
        public const uint PubSubConnectionType = 14209, WriterGroupType = 17725, DataSetWriterType = 15298;
        public const uint DataSetFolderType = 14477, PublishedDataItemsType = 14534, NetworkAddressUrlType = 21147;
        public const uint SecurityGroupFolderType = 15452, SecurityGroupType = 15471, FileType = 11575;
        public const uint HasProperty = 46, HasComponent = 47, Organizes = 35, PropertyType = 68;
        public const string ConfigurationFileName = "PubSubConfiguration";
        public const string DataSetNameProperty = "DataSetName";

        public const string PolicyUriPrefix = "http://opcfoundation.org/UA/SecurityPolicy#PubSub-";

        /// <summary>Signing key, encrypting key and key nonce lengths of a PubSub security policy (Part 14, 8.3.2).</summary>
        public static int KeyLength(string securityPolicyUri) => securityPolicyUri switch
        {
            PolicyUriPrefix + "Aes128-CTR" => 32 + 16 + 4,
            PolicyUriPrefix + "Aes256-CTR" => 32 + 32 + 4,
            _ => throw new ArgumentException($"\"{securityPolicyUri}\" is not a PubSub security policy (Aes128-CTR, Aes256-CTR)."),
        };
    }

    /// <summary>Adds the PublishSubscribe object to a server when its configuration has the PubSub settings.</summary>
    internal static class UAPubSubServerModel
    {
        /// <summary>
        /// Settings: <c>PubSubConfigurationFile</c> (a UA Binary PubSub configuration file: the configuration model and the
        /// configuration file node), <c>PubSubSecurityGroups</c> (comma-separated security groups, each
        /// <c>[folder/...]id[=Aes128-CTR|Aes256-CTR]</c>: the security key service) and <c>PubSubSecurityKeyLifetime</c>
        /// (a TimeSpan, 01:00:00 by default). Without the first two, the server has no PublishSubscribe object.
        /// </summary>
        public static void AddTo(EasyUAServerCore server, IConfiguration configuration)
        {
            var fileName = configuration[UAPubSubModel.ConfigurationFileSetting];
            var groups = configuration[UAPubSubModel.SecurityGroupsSetting];
            if (string.IsNullOrWhiteSpace(fileName) && string.IsNullOrWhiteSpace(groups))
                return;
            var space = server.AddressSpace;
            var publishSubscribe = new UAFolder("PublishSubscribe")
                { NodeId = new UANodeId(UAPubSubModel.PublishSubscribe), TypeDefinitionId = UAPubSubModel.PublishSubscribeType };
            space.FindRequired(new UANodeId(UAPubSubModel.Server)).AddChild(publishSubscribe);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                byte[] content;
                UAPubSubConfigurationElement element;
                try
                {
                    content = File.ReadAllBytes(fileName);
                    element = UABinaryPubSubConfigurationDecoder.Decode(content);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    throw new InvalidOperationException($"The PubSub configuration file \"{fileName}\" (setting " +
                                                        $"{UAPubSubModel.ConfigurationFileSetting}) could not be loaded.", exception);
                }
                AddConfiguration(publishSubscribe, element);
                UAServerFileNode.AddTo(publishSubscribe, UAPubSubModel.ConfigurationFileName, content);
            }
            if (!string.IsNullOrWhiteSpace(groups))
            {
                var lifetimeText = configuration[UAPubSubModel.KeyLifetimeSetting];
                var lifetime = TimeSpan.FromHours(1);
                if (!string.IsNullOrWhiteSpace(lifetimeText) && (!TimeSpan.TryParse(lifetimeText, out lifetime) || lifetime <= TimeSpan.Zero))
                    throw new ArgumentException($"The key lifetime \"{lifetimeText}\" (setting {UAPubSubModel.KeyLifetimeSetting}) is not a positive TimeSpan.");
                UASecurityKeyServiceNodes.AddTo(publishSubscribe, UASecurityKeyRing.ParseGroups(groups, lifetime));
            }
        }

        /// <summary>Adds a node below the parent: standard id given, else the path id in namespace 1 (unique).</summary>
        public static T Add<T>(UANode parent, T node, uint typeDefinitionId = 0, uint referenceTypeId = 0, uint standardId = 0)
            where T : UANode
        {
            if (typeDefinitionId != 0)
                node.TypeDefinitionId = typeDefinitionId;
            if (referenceTypeId != 0)
                node.ReferenceTypeId = referenceTypeId;
            if (standardId != 0)
                node.NodeId = new UANodeId(standardId);
            else if (parent.NodeId.NamespaceIndex == 0)
            {
                var path = "PubSub" + (parent.NodeId.NumericIdentifier == UAPubSubModel.PublishSubscribe ? "" : "/" + parent.Name) + "/" + node.Name;
                node.NodeId = new UANodeId(1, path);
                for (var n = 2; parent.AddressSpace!.Find(node.NodeId) is not null; n++)
                    node.NodeId = new UANodeId(1, $"{path}~{n}");
            }
            parent.AddChild(node);
            return node;
        }

        /// <summary>Adds a property (a read-only variable of PropertyType).</summary>
        public static UADataVariable Property<T>(UANode parent, string name, T value, uint standardId = 0) =>
            ComputedProperty(parent, name, () => value, standardId);

        /// <summary>Adds a property whose value the function computes when read.</summary>
        public static UADataVariable ComputedProperty<T>(UANode parent, string name, Func<T> read, uint standardId = 0) =>
            Add(parent, new UADataVariable(name).ReadValueFunction(read).Writable(false), UAPubSubModel.PropertyType,
                UAPubSubModel.HasProperty, standardId);

        /// <summary>The folder at the path below the root: each folder of the type is found by its name, or added (organized).</summary>
        public static UANode FolderAt(UANode root, IEnumerable<string> path, uint folderTypeId)
        {
            var folder = root;
            foreach (var name in path)
                folder = folder.Children.FirstOrDefault(c => c.Name == name && c.TypeDefinitionId == folderTypeId)
                         ?? Add(folder, new UAFolder(name), folderTypeId, UAPubSubModel.Organizes);
            return folder;
        }

        private static UAFolder Object(UANode parent, string name, uint typeDefinitionId, uint standardId = 0) =>
            Add(parent, new UAFolder(name), typeDefinitionId, UAPubSubModel.HasComponent, standardId);

        /// <summary>The configuration model: connections with writer groups and writers, folders of published datasets.</summary>
        private static void AddConfiguration(UAFolder publishSubscribe, UAPubSubConfigurationElement configuration)
        {
            Property(publishSubscribe, "SupportedTransportProfiles", configuration.Connections
                .Select(c => c.TransportProfileUri).OfType<string>().Distinct().ToArray(), UAPubSubModel.SupportedTransportProfiles);
            foreach (var connection in configuration.Connections)
            {
                var connectionNode = Object(publishSubscribe, connection.Name, UAPubSubModel.PubSubConnectionType);
                Property(connectionNode, "PublisherId", connection.PublisherId);
                Property(connectionNode, "TransportProfileUri", connection.TransportProfileUri ?? "");
                var address = Object(connectionNode, "Address", UAPubSubModel.NetworkAddressUrlType);
                Property(address, "NetworkInterface", connection.Address?.NetworkInterface ?? "");
                Property(address, "Url", connection.Address?.Url ?? "");
                foreach (var group in connection.WriterGroups)
                {
                    var groupNode = Object(connectionNode, group.Name, UAPubSubModel.WriterGroupType);
                    Property(groupNode, "WriterGroupId", group.WriterGroupId);
                    Property(groupNode, "PublishingInterval", group.PublishingInterval);
                    Property(groupNode, "KeepAliveTime", group.KeepAliveTime);
                    Property(groupNode, "Priority", group.Priority);
                    Property(groupNode, "SecurityMode", (int)group.SecurityMode);
                    Property(groupNode, "SecurityGroupId", group.SecurityGroupId ?? "");
                    Property(groupNode, "MaxNetworkMessageSize", group.MaxNetworkMessageSize);
                    foreach (var writer in group.DataSetWriters)
                    {
                        var writerNode = Object(groupNode, writer.Name, UAPubSubModel.DataSetWriterType);
                        Property(writerNode, "DataSetWriterId", writer.DataSetWriterId);
                        Property(writerNode, "DataSetFieldContentMask", (uint)writer.DataSetFieldContentMask);
                        Property(writerNode, "KeyFrameCount", writer.KeyFrameCount);
                        // The DataSetToWriter reference of Part 14, as a property (the engine's nodes have one parent).
                        Property(writerNode, UAPubSubModel.DataSetNameProperty, writer.DataSetName ?? "");
                    }
                }
            }
            var root = Object(publishSubscribe, "PublishedDataSets", UAPubSubModel.DataSetFolderType, UAPubSubModel.PublishedDataSets);
            foreach (var dataSet in configuration.PublishedDataSets)
            {
                var folder = FolderAt(root, dataSet.DataSetFolder, UAPubSubModel.DataSetFolderType);
                var dataSetNode = Add(folder, new UAFolder(dataSet.Name), UAPubSubModel.PublishedDataItemsType, UAPubSubModel.Organizes);
                Property(dataSetNode, "DataSetClassId", dataSet.DataSetMetaData.DataSetClassId);
                Property(dataSetNode, "FieldNames", dataSet.DataSetMetaData.Fields.Select(f => f.Name ?? "").ToArray());
            }
        }
    }

    /// <summary>The security groups of the security key service in the address space, and its methods.</summary>
    internal static class UASecurityKeyServiceNodes
    {
        public static void AddTo(UAFolder publishSubscribe, IReadOnlyList<UASecurityKeyRing> rings)
        {
            var byId = rings.ToDictionary(r => r.Group.SecurityGroupId);
            UASecurityKeyRing Ring(object? id) => byId.GetValueOrDefault((string)id!)
                ?? throw new UAException("BadNotFound", $"The security group \"{id}\" is not known to the security key service.");

            var groupNodes = new Dictionary<string, UANodeId>();
            UAPubSubServerModel.Add(publishSubscribe, new UAMethod("GetSecurityKeys", [typeof(string), typeof(uint), typeof(uint)],
                (session, inputs) =>
                {
                    if (session.ToEventArgs().SecurityMode != UAMessageSecurityModes.SecuritySignAndEncrypt)
                        throw new UAException("BadSecurityModeInsufficient", "GetSecurityKeys needs an encrypted (SignAndEncrypt) session.");
                    var ring = Ring(inputs[0]);
                    var (firstTokenId, keys, timeToNextKey) = ring.GetKeys((uint)inputs[1]!, (uint)inputs[2]!, DateTime.UtcNow);
                    return [ring.Group.SecurityPolicyUri, firstTokenId, keys, timeToNextKey.TotalMilliseconds, ring.Group.KeyLifetime.TotalMilliseconds];
                }), standardId: UAPubSubModel.GetSecurityKeys);
            UAPubSubServerModel.Add(publishSubscribe, new UAMethod("GetSecurityGroup", [typeof(string)],
                (_, inputs) => [groupNodes[Ring(inputs[0]).Group.SecurityGroupId]]), standardId: UAPubSubModel.GetSecurityGroup);

            var root = UAPubSubServerModel.Add(publishSubscribe, new UAFolder("SecurityGroups"), UAPubSubModel.SecurityGroupFolderType,
                UAPubSubModel.HasComponent, UAPubSubModel.SecurityGroups);
            foreach (var group in rings.Select(r => r.Group))
            {
                var folder = UAPubSubServerModel.FolderAt(root, group.SecurityGroupFolder, UAPubSubModel.SecurityGroupFolderType);
                var node = UAPubSubServerModel.Add(folder, new UAFolder(group.Name), UAPubSubModel.SecurityGroupType, UAPubSubModel.Organizes);
                UAPubSubServerModel.Property(node, "SecurityGroupId", group.SecurityGroupId);
                UAPubSubServerModel.Property(node, "KeyLifetime", group.KeyLifetime.TotalMilliseconds);
                UAPubSubServerModel.Property(node, "SecurityPolicyUri", group.SecurityPolicyUri);
                UAPubSubServerModel.Property(node, "MaxFutureKeyCount", group.MaxFutureKeyCount);
                UAPubSubServerModel.Property(node, "MaxPastKeyCount", group.MaxPastKeyCount);
                groupNodes[group.SecurityGroupId] = node.NodeId;
            }
        }
    }
}
