// Stand-in for the SDK's PubSub information model client (PubSub configurations from files and servers).
using OpcLabs.BaseLib.IO;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.OperationModel;
using OpcLabs.EasyOpc.UA.PubSub.Configuration;
using OpcLabs.EasyOpc.UA.PubSub.SecurityKeyService;
using OpcLabs.EasyOpc.UA.PubSub.Server;

namespace OpcLabs.EasyOpc.UA.PubSub.InformationModel
{
    public interface IEasyUAPublishSubscribeClient
    {
        /// <summary>Loads a configuration encoded in UA Binary (a UABinaryFileDataType holding a PubSubConfigurationDataType).</summary>
        StreamLoader<IUAReadOnlyPubSubConfiguration> UAEncodedReadOnlyConfigurationLoader { get; }

        IUAReadOnlyPubSubConfiguration AccessOrLoadReadOnlyConfiguration(UAEndpointDescriptor endpointDescriptor,
            UAPubSubConfigurationAccessMethod accessMethod);

        IUAReadOnlyPubSubSecurityKeyService AccessReadOnlySecurityKeyService(UAEndpointDescriptor endpointDescriptor);

        UAPublishSubscribeElement GetPublishSubscribeElement(UAEndpointDescriptor endpointDescriptor);

        bool HasConfigurationFileNode(UAEndpointDescriptor endpointDescriptor);

        bool HasConfigurationModel(UAEndpointDescriptor endpointDescriptor);

        bool HasSecurityKeyServiceModel(UAEndpointDescriptor endpointDescriptor);
    }

    /// <summary>How the configuration of a server is reached: its information model, its configuration file node, or either.</summary>
    public enum UAPubSubConfigurationAccessMethod { Automatic, InformationModel, ConfigurationFile }

    /// <summary>The PublishSubscribe object of a server's information model (Part 14, 9.1.3).</summary>
    public class UAPublishSubscribeElement
    {
        public UANodeId NodeId { get; set; } = UANodeId.Null;
        public IReadOnlyList<string> SupportedTransportProfiles { get; set; } = [];
        public IReadOnlyList<string> ConnectionNames { get; set; } = [];
        public bool HasConfigurationModel { get; set; }
        public bool HasConfigurationFileNode { get; set; }
        public bool HasSecurityKeyServiceModel { get; set; }
    }

    /// <summary>
    /// PubSub configurations from files, and the PubSub parts of servers, reached through a session with the server of
    /// the endpoint (opened and closed for each call). The PublishSubscribe object (ns=0;i=14443) holds the configuration
    /// model (connections, PublishedDataSets), the configuration file node (a FileType object named PubSubConfiguration,
    /// whose content is the configuration in UA Binary) and the security key service (SecurityGroups, GetSecurityKeys).
    /// </summary>
    public class EasyUAPublishSubscribeClient : IEasyUAPublishSubscribeClient
    {
        public EasyUAClientSelector ClientSelector { get; } = new();

        public StreamLoader<IUAReadOnlyPubSubConfiguration> UAEncodedReadOnlyConfigurationLoader { get; } =
            new(stream => new UAReadOnlyPubSubConfiguration(UABinaryPubSubConfigurationDecoder.Decode(stream)));

        /// <summary>
        /// The configuration of the server, read once: Automatic takes the configuration file when the server has the
        /// node (it holds the whole configuration), else the configuration model (names, ids, addresses and plain settings).
        /// </summary>
        public IUAReadOnlyPubSubConfiguration AccessOrLoadReadOnlyConfiguration(UAEndpointDescriptor endpointDescriptor,
            UAPubSubConfigurationAccessMethod accessMethod)
        {
            using var session = UAPubSubServerSession.Open(endpointDescriptor);
            var children = session.RequirePublishSubscribeChildren();
            var file = UAPubSubServerSession.ConfigurationFileNode(children);
            if (file is not null && accessMethod != UAPubSubConfigurationAccessMethod.InformationModel)
                return new UAReadOnlyPubSubConfiguration(UABinaryPubSubConfigurationDecoder.Decode(session.ReadFile(file)));
            if (UAPubSubServerSession.HasConfigurationModel(children) && accessMethod != UAPubSubConfigurationAccessMethod.ConfigurationFile)
                return new UAReadOnlyPubSubConfiguration(session.ReadConfigurationModel(children));
            throw new UAException("BadNotSupported", $"The server at {endpointDescriptor} has no PubSub " + accessMethod switch
            {
                UAPubSubConfigurationAccessMethod.InformationModel => "configuration model.",
                UAPubSubConfigurationAccessMethod.ConfigurationFile => "configuration file node.",
                _ => "configuration (neither a configuration model nor a configuration file node).",
            });
        }

        public IUAReadOnlyPubSubSecurityKeyService AccessReadOnlySecurityKeyService(UAEndpointDescriptor endpointDescriptor) =>
            endpointDescriptor.IsNull ? throw new ArgumentException("The endpoint of the server must be given.")
                : new UAServerPubSubSecurityKeyService((UAEndpointDescriptor)endpointDescriptor.Clone());

        public UAPublishSubscribeElement GetPublishSubscribeElement(UAEndpointDescriptor endpointDescriptor)
        {
            using var session = UAPubSubServerSession.Open(endpointDescriptor);
            var children = session.RequirePublishSubscribeChildren();
            var profiles = children.FirstOrDefault(c => c.Name == "SupportedTransportProfiles") is { } node ? session.Read(node.NodeId) : null;
            return new UAPublishSubscribeElement
            {
                NodeId = UAPubSubServerSession.PublishSubscribeId, SupportedTransportProfiles = profiles as string[] ?? [],
                ConnectionNames = children.Where(c => c.TypeDefinitionId == UAPubSubModel.PubSubConnectionType).Select(c => c.Name).ToArray(),
                HasConfigurationModel = UAPubSubServerSession.HasConfigurationModel(children),
                HasConfigurationFileNode = UAPubSubServerSession.ConfigurationFileNode(children) is not null,
                HasSecurityKeyServiceModel = UAPubSubServerSession.HasSecurityKeyServiceModel(children),
            };
        }

        public bool HasConfigurationFileNode(UAEndpointDescriptor endpointDescriptor) =>
            UAPubSubServerSession.ConfigurationFileNode(PublishSubscribeChildren(endpointDescriptor)) is not null;

        public bool HasConfigurationModel(UAEndpointDescriptor endpointDescriptor) =>
            UAPubSubServerSession.HasConfigurationModel(PublishSubscribeChildren(endpointDescriptor));

        public bool HasSecurityKeyServiceModel(UAEndpointDescriptor endpointDescriptor) =>
            UAPubSubServerSession.HasSecurityKeyServiceModel(PublishSubscribeChildren(endpointDescriptor));

        /// <summary>The children of the server's PublishSubscribe object; null when it has none.</summary>
        private static List<UAPubSubServerSession.Child>? PublishSubscribeChildren(UAEndpointDescriptor endpointDescriptor)
        {
            using var session = UAPubSubServerSession.Open(endpointDescriptor);
            return session.PublishSubscribeChildren();
        }
    }
}

namespace OpcLabs.EasyOpc.UA.PubSub.InformationModel.Extensions
{
    // The client's operations are all instance members of IEasyUAPublishSubscribeClient.
    internal static class NamespaceMarker { }
}
