// Stand-in for the SDK's PubSub information model access: a client session with a server (browse, read, call over the
// engine's transport, see Engine/UAClientSession.cs) and the reading of the server's PublishSubscribe object.
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.Engine;
using OpcLabs.EasyOpc.UA.OperationModel;
using OpcLabs.EasyOpc.UA.PubSub.Configuration;
using OpcLabs.EasyOpc.UA.PubSub.Server;

namespace OpcLabs.EasyOpc.UA.PubSub.InformationModel
{
    /// <summary>A session with the server of an endpoint; closed when disposed.</summary>
    internal sealed class UAPubSubServerSession : IDisposable
    {
        /// <summary>A node that a node references (forward, hierarchically).</summary>
        public sealed record Child(UANodeId NodeId, string Name, UANodeClass NodeClass, uint TypeDefinitionId);

        private readonly UAClientSession _session;

        private UAPubSubServerSession(UAClientSession session, UAEndpointDescriptor endpointDescriptor)
        {
            (_session, EndpointDescriptor) = (session, endpointDescriptor);
        }

        public UAEndpointDescriptor EndpointDescriptor { get; }

        public static UANodeId PublishSubscribeId => new(UAPubSubModel.PublishSubscribe);

        /// <summary>Connects and opens a session with the user and the message security modes of the endpoint descriptor.</summary>
        public static UAPubSubServerSession Open(UAEndpointDescriptor endpointDescriptor)
        {
            if (endpointDescriptor.IsNull)
                throw new ArgumentException("The endpoint of the server must be given.");
            return new UAPubSubServerSession(new UAClientSession(endpointDescriptor), endpointDescriptor);
        }

        public void Dispose() => _session.Dispose();

        /// <summary>The nodes the node references forward, hierarchically; null when the server has no such node.</summary>
        public List<Child>? Children(UANodeId nodeId)
        {
            List<UAClientReference> references;
            try
            {
                references = _session.Browse(nodeId.Format(), forward: true, "i=33");
            }
            catch (UAException exception) when (exception.StatusCode.CodeBitsSymbol == "BadNodeIdUnknown")
            {
                return null;
            }
            return references.Select(r => new Child(UANodeId.Parse(r.NodeId), r.Name, r.NodeClass,
                r.TypeDefinition is { Length: > 0 } type ? UANodeId.Parse(type).NumericIdentifier : 0)).ToList();
        }

        /// <summary>The children of the PublishSubscribe object; null when the server has none.</summary>
        public List<Child>? PublishSubscribeChildren() => Children(PublishSubscribeId);

        public List<Child> RequirePublishSubscribeChildren() => PublishSubscribeChildren() ?? throw new UAException("BadNodeIdUnknown",
            $"The server at {EndpointDescriptor} has no PublishSubscribe object ({PublishSubscribeId}).");

        /// <summary>The value of the node; a bad status is thrown as UAException.</summary>
        public object? Read(UANodeId nodeId)
        {
            var data = _session.Read(nodeId.Format(), UAAttributeId.Value);
            return data.StatusCode.IsGood ? data.Value : throw new UAException(data.StatusCode, $"Reading {nodeId} failed.");
        }

        /// <summary>The values of the variables among the node's children, by name.</summary>
        public Dictionary<string, object?> ReadProperties(IEnumerable<Child> children) =>
            children.Where(c => c.NodeClass == UANodeClass.Variable).ToDictionary(c => c.Name, c => Read(c.NodeId));

        public object?[] Call(UANodeId objectId, UANodeId methodId, params object?[] inputs) =>
            _session.Call(objectId.Format(), methodId.Format(), inputs);

        #region The PublishSubscribe object

        public static bool HasConfigurationModel(List<Child>? children) =>
            children?.Any(c => c.NodeId.Equals(new UANodeId(UAPubSubModel.PublishedDataSets))) == true;

        public static Child? ConfigurationFileNode(List<Child>? children) =>
            children?.FirstOrDefault(c => c.Name == UAPubSubModel.ConfigurationFileName && c.TypeDefinitionId == UAPubSubModel.FileType);

        public static bool HasSecurityKeyServiceModel(List<Child>? children) =>
            children?.Any(c => c.NodeId.Equals(new UANodeId(UAPubSubModel.GetSecurityKeys))) == true &&
            children.Any(c => c.NodeId.Equals(new UANodeId(UAPubSubModel.SecurityGroups)));

        /// <summary>The content of a FileType node: opened for reading, read in chunks, closed.</summary>
        public byte[] ReadFile(Child file)
        {
            var methods = Children(file.NodeId)!.Where(c => c.NodeClass == UANodeClass.Method).ToDictionary(c => c.Name, c => c.NodeId);
            return _session.ReadFile(file.NodeId.Format(), name => methods[name].Format());
        }

        /// <summary>The configuration that the configuration model of the PublishSubscribe object shows.</summary>
        public UAPubSubConfigurationElement ReadConfigurationModel(List<Child> children)
        {
            var configuration = new UAPubSubConfigurationElement { Enabled = true };
            foreach (var connectionNode in children.Where(c => c.TypeDefinitionId == UAPubSubModel.PubSubConnectionType))
            {
                var connectionChildren = Children(connectionNode.NodeId)!;
                var properties = ReadProperties(connectionChildren);
                var address = connectionChildren.FirstOrDefault(c => c.Name == "Address") is { } addressNode
                    ? ReadProperties(Children(addressNode.NodeId)!) : new Dictionary<string, object?>();
                var connection = new UAPubSubConnectionElement
                {
                    Name = connectionNode.Name, Enabled = true, PublisherId = properties.GetValueOrDefault("PublisherId"),
                    TransportProfileUri = properties.GetValueOrDefault("TransportProfileUri") as string is { Length: > 0 } profile ? profile : null,
                    Address = new UANetworkAddressElement
                        { NetworkInterface = address.GetValueOrDefault("NetworkInterface") as string, Url = address.GetValueOrDefault("Url") as string },
                };
                foreach (var groupNode in connectionChildren.Where(c => c.TypeDefinitionId == UAPubSubModel.WriterGroupType))
                {
                    var groupChildren = Children(groupNode.NodeId)!;
                    properties = ReadProperties(groupChildren);
                    var group = new UAWriterGroupElement
                    {
                        Name = groupNode.Name, Enabled = true, WriterGroupId = (ushort)properties["WriterGroupId"]!,
                        PublishingInterval = (double)properties["PublishingInterval"]!, KeepAliveTime = (double)properties["KeepAliveTime"]!,
                        Priority = (byte)properties["Priority"]!, SecurityMode = (UAMessageSecurityMode)(int)properties["SecurityMode"]!,
                        SecurityGroupId = properties["SecurityGroupId"] as string is { Length: > 0 } id ? id : null,
                        MaxNetworkMessageSize = (uint)properties["MaxNetworkMessageSize"]!,
                    };
                    foreach (var writerNode in groupChildren.Where(c => c.TypeDefinitionId == UAPubSubModel.DataSetWriterType))
                    {
                        properties = ReadProperties(Children(writerNode.NodeId)!);
                        group.DataSetWriters.Add(new UADataSetWriterElement
                        {
                            Name = writerNode.Name, Enabled = true, DataSetWriterId = (ushort)properties["DataSetWriterId"]!,
                            DataSetFieldContentMask = (UADataSetFieldContentMask)(uint)properties["DataSetFieldContentMask"]!,
                            KeyFrameCount = (uint)properties["KeyFrameCount"]!, DataSetName = properties[UAPubSubModel.DataSetNameProperty] as string,
                        });
                    }
                    connection.WriterGroups.Add(group);
                }
                configuration.Connections.Add(connection);
            }
            ReadDataSetFolder(new UANodeId(UAPubSubModel.PublishedDataSets), [], configuration);
            return configuration;
        }

        private void ReadDataSetFolder(UANodeId folderId, string[] path, UAPubSubConfigurationElement configuration)
        {
            foreach (var child in Children(folderId)!)
                if (child.TypeDefinitionId == UAPubSubModel.DataSetFolderType)
                    ReadDataSetFolder(child.NodeId, [.. path, child.Name], configuration);
                else if (child.TypeDefinitionId == UAPubSubModel.PublishedDataItemsType)
                {
                    var properties = ReadProperties(Children(child.NodeId)!);
                    configuration.PublishedDataSets.Add(new UAPublishedDataSetElement
                    {
                        Name = child.Name, DataSetFolder = path, DataSetMetaData = new UADataSetMetaData
                        {
                            Name = child.Name, DataSetClassId = (Guid)properties["DataSetClassId"]!,
                            Fields = ((string[])properties["FieldNames"]!).Select(name => new UAFieldMetaData { Name = name, ValueRank = -1 }).ToArray(),
                        },
                    });
                }
        }

        #endregion
    }
}
