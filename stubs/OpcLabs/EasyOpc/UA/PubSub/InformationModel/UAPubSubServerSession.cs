// Stand-in for the SDK's PubSub information model access: a client session with a server (browse, read, call over the
// engine's transport) and the reading of the server's PublishSubscribe object.
using System.Text.Json.Nodes;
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

        private readonly UATransportClient _client;

        private UAPubSubServerSession(UATransportClient client, UAEndpointDescriptor endpointDescriptor)
        {
            (_client, EndpointDescriptor) = (client, endpointDescriptor);
        }

        public UAEndpointDescriptor EndpointDescriptor { get; }

        public static UANodeId PublishSubscribeId => new(UAPubSubModel.PublishSubscribe);

        /// <summary>Connects and opens a session with the user and the message security modes of the endpoint descriptor.</summary>
        public static UAPubSubServerSession Open(UAEndpointDescriptor endpointDescriptor)
        {
            if (endpointDescriptor.IsNull)
                throw new ArgumentException("The endpoint of the server must be given.");
            return new UAPubSubServerSession(UATransportClient.OpenSession(endpointDescriptor), endpointDescriptor);
        }

        public void Dispose() => _client.Dispose();

        /// <summary>The nodes the node references forward, hierarchically; null when the server has no such node.</summary>
        public List<Child>? Children(UANodeId nodeId)
        {
            JsonObject body;
            try
            {
                body = _client.Request("browse", new JsonObject
                {
                    ["nodeId"] = nodeId.Format(), ["forward"] = true, ["inverse"] = false, ["referenceTypeIds"] = new JsonArray("i=33"),
                    ["includeSubtypes"] = true, ["nodeClasses"] = 0,
                });
            }
            catch (UAException exception) when (exception.StatusCode.CodeBitsSymbol == "BadNodeIdUnknown")
            {
                return null;
            }
            return body["references"]!.AsArray().Select(r => new Child(UANodeId.Parse((string)r!["nodeId"]!), (string)r["displayName"]!,
                (UANodeClass)(int)r["nodeClass"]!, (string?)r["typeDefinition"] is { Length: > 0 } type ? UANodeId.Parse(type).NumericIdentifier : 0)).ToList();
        }

        /// <summary>The children of the PublishSubscribe object; null when the server has none.</summary>
        public List<Child>? PublishSubscribeChildren() => Children(PublishSubscribeId);

        public List<Child> RequirePublishSubscribeChildren() => PublishSubscribeChildren() ?? throw new UAException("BadNodeIdUnknown",
            $"The server at {EndpointDescriptor} has no PublishSubscribe object ({PublishSubscribeId}).");

        /// <summary>The value of the node; a bad status is thrown as UAException.</summary>
        public object? Read(UANodeId nodeId)
        {
            var body = _client.Request("read", new JsonObject
                { ["nodes"] = new JsonArray(new JsonObject { ["nodeId"] = nodeId.Format(), ["attributeId"] = (int)UAAttributeId.Value }) });
            var data = UAVariantCodec.DecodeData(body["results"]![0]!);
            return data.StatusCode.IsGood ? data.Value : throw new UAException(data.StatusCode, $"Reading {nodeId} failed.");
        }

        /// <summary>The values of the variables among the node's children, by name.</summary>
        public Dictionary<string, object?> ReadProperties(IEnumerable<Child> children) =>
            children.Where(c => c.NodeClass == UANodeClass.Variable).ToDictionary(c => c.Name, c => Read(c.NodeId));

        public object?[] Call(UANodeId objectId, UANodeId methodId, params object?[] inputs) =>
            _client.Request("call", new JsonObject
            {
                ["objectId"] = objectId.Format(), ["methodId"] = methodId.Format(),
                ["inputs"] = new JsonArray(inputs.Select(UAVariantCodec.Encode).ToArray()),
            })["outputs"]!.AsArray().Select(UAVariantCodec.Decode).ToArray();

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
            var handle = Call(file.NodeId, methods["Open"], (byte)1)[0];
            try
            {
                var content = new MemoryStream();
                while (Call(file.NodeId, methods["Read"], handle, 65536)[0] is byte[] { Length: > 0 } chunk)
                    content.Write(chunk);
                return content.ToArray();
            }
            finally
            {
                Call(file.NodeId, methods["Close"], handle);
            }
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
