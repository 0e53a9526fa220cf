// Stand-in for the SDK's PubSub information model client (PubSub configurations from files and servers).
using OpcLabs.BaseLib.IO;
using OpcLabs.EasyOpc.UA.PubSub.Configuration;
using OpcLabs.EasyOpc.UA.PubSub.SecurityKeyService;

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

    /// <summary>The PublishSubscribe object of a server's information model.</summary>
    public class UAPublishSubscribeElement
    {
    }

    public class EasyUAPublishSubscribeClient : IEasyUAPublishSubscribeClient
    {
        public EasyUAClientSelector ClientSelector { get; } = new();

        public StreamLoader<IUAReadOnlyPubSubConfiguration> UAEncodedReadOnlyConfigurationLoader { get; } =
            new(stream => new UAReadOnlyPubSubConfiguration(UABinaryPubSubConfigurationDecoder.Decode(stream)));

        public IUAReadOnlyPubSubConfiguration AccessOrLoadReadOnlyConfiguration(UAEndpointDescriptor endpointDescriptor,
            UAPubSubConfigurationAccessMethod accessMethod) => throw ServerUnreachable(endpointDescriptor);

        public IUAReadOnlyPubSubSecurityKeyService AccessReadOnlySecurityKeyService(UAEndpointDescriptor endpointDescriptor) =>
            throw ServerUnreachable(endpointDescriptor);

        public UAPublishSubscribeElement GetPublishSubscribeElement(UAEndpointDescriptor endpointDescriptor) =>
            throw ServerUnreachable(endpointDescriptor);

        public bool HasConfigurationFileNode(UAEndpointDescriptor endpointDescriptor) => throw ServerUnreachable(endpointDescriptor);

        public bool HasConfigurationModel(UAEndpointDescriptor endpointDescriptor) => throw ServerUnreachable(endpointDescriptor);

        public bool HasSecurityKeyServiceModel(UAEndpointDescriptor endpointDescriptor) =>
            throw ServerUnreachable(endpointDescriptor);

        /// <summary>
        /// The one place where the server-backed members reach the server. The PubSub information model of a server is
        /// read through the UA client/server transport, which this client does not use yet.
        /// </summary>
        private static Exception ServerUnreachable(UAEndpointDescriptor endpointDescriptor) =>
            endpointDescriptor.IsNull
                ? new ArgumentException("The endpoint of the server must be given.")
                : new NotSupportedException($"The server at {endpointDescriptor} provides no PubSub configuration or " +
                                            "security key service to this client: PubSub access over OPC UA client/server is not available yet.");
    }
}

namespace OpcLabs.EasyOpc.UA.PubSub.InformationModel.Extensions
{
    // The client's operations are all instance members of IEasyUAPublishSubscribeClient.
    internal static class NamespaceMarker { }
}
