// Stand-in for the SDK's PubSub subscriber engine: subscriptions, shared transports, decoding, filtering, resolution.
using System.Diagnostics;
using System.Net;
using Microsoft.Extensions.Configuration;
using OpcLabs.BaseLib.Extensibility.Internal;
using OpcLabs.EasyOpc.UA.PubSub.Configuration;
using OpcLabs.EasyOpc.UA.PubSub.OperationModel;
using OpcLabs.EasyOpc.UA.PubSub.Services;
using OpcLabs.EasyOpc.UA.PubSub.Services.OperationModel;

namespace OpcLabs.EasyOpc.UA.PubSub.Engine
{
    /// <summary>Settings shared by all subscribers of the process.</summary>
    public class EasyUASubscriberSharedParameters
    {
        /// <summary>How long connecting and subscribing to an MQTT broker may take.</summary>
        public TimeSpan MqttConnectTimeout { get; set; } = TimeSpan.FromSeconds(5);
    }

    /// <summary>
    /// The subscriptions of one or more subscribers. Subscriptions on the same connection and queue share one
    /// transport; each message received is decoded, filtered and handed to every subscription on it.
    /// </summary>
    public class EasyUASubscriberCore
    {
        /// <summary>The configuration key of the interface address on which multicast groups are joined.</summary>
        public const string MulticastInterfaceKey = "UASubscriber:MulticastInterface";

        private readonly object _lock = new();
        private readonly Dictionary<int, Subscription> _subscriptions = new();
        private readonly Dictionary<string, (PubSubTransport Transport, int Count)> _transports = new();
        private int _lastHandle;

        private static EasyUASubscriberSharedParameters _sharedParameters = new();

        public static EasyUASubscriberSharedParameters SharedParameters
        {
            get => _sharedParameters;
            set => _sharedParameters = value ?? throw new ArgumentNullException(nameof(value));
        }

        internal static EasyUASubscriberCore Shared { get; } = new();

        /// <summary>The transports and message mappings there are.</summary>
        internal static IPluginManagement PluginManagement { get; } = new PluginManagement(
            nameof(UdpTransport), nameof(MqttTransport), "UadpMessageMapping", "JsonMessageMapping");

        /// <summary>Where a subscription's messages go.</summary>
        internal sealed class Sink
        {
            public Action<UADataSetHeader, UADataSetMessage>? DataSet;
            /// <summary>A message that could not be decoded.</summary>
            public Action<UADataSetHeader, Exception>? Failure;
            public UADataSetFieldDescriptor? Field;
            public UAPubSubCaptureTypes CaptureTypes;
            public Action<UAPubSubCaptureEventArgs>? Capture;
        }

        private sealed record Subscription(UAResolvedSubscription Resolved, Sink Sink, PubSubTransport Transport);

        internal int Subscribe(UASubscribeDataSetArguments arguments, IConfiguration? configuration, Sink sink)
        {
            var resolved = Resolve(arguments, configuration);
            if (sink.Field is { } field && field.DataSetFieldId != Guid.Empty && resolved.Fields is null)
                throw new ArgumentException("Selecting a field by its dataset field ID needs the dataset metadata, from a publisher configuration.");
            lock (_lock)
            {
                var key = resolved.TransportKey;
                var transport = _transports.TryGetValue(key, out var use) ? use.Transport : PubSubTransport.Open(resolved, Dispatch);
                _transports[key] = (transport, use.Count + 1);
                _subscriptions[++_lastHandle] = new Subscription(resolved, sink, transport);
                return _lastHandle;
            }
        }

        internal void Unsubscribe(int handle)
        {
            PubSubTransport? unused = null;
            lock (_lock)
            {
                if (!_subscriptions.Remove(handle, out var subscription))
                    throw new ArgumentException($"There is no subscription with handle {handle}.", nameof(handle));
                var key = subscription.Resolved.TransportKey;
                var use = _transports[key];
                if (use.Count > 1)
                    _transports[key] = (use.Transport, use.Count - 1);
                else
                {
                    _transports.Remove(key);
                    unused = use.Transport;
                }
            }
            unused?.Dispose();
        }

        /// <summary>The field that the descriptor selects: by ID, by position ("#index") or by name; null when absent.</summary>
        internal static UADataSetFieldData? FindField(UADataSetData data, UADataSetFieldDescriptor descriptor)
        {
            if (descriptor.DataSetFieldId != Guid.Empty)
                return data.FieldDataDictionaryById?.GetValueOrDefault(descriptor.DataSetFieldId);
            if (data.FieldDataDictionary.TryGetValue(descriptor.Name, out var byName))
                return byName;
            return descriptor.Name.StartsWith('#') && int.TryParse(descriptor.Name.AsSpan(1), out var index) &&
                   index >= 0 && index < data.FieldDataDictionary.Count
                ? data.FieldDataDictionary.GetAt(index).Value
                : null;
        }

        /// <summary>
        /// The physical parameters of the arguments. Logical names are resolved through a publisher configuration
        /// (file or endpoint); this is the one place where that resolution belongs.
        /// </summary>
        internal static UAResolvedSubscription Resolve(UASubscribeDataSetArguments arguments, IConfiguration? configuration)
        {
            var publisherConfiguration = arguments.ResolverPublisherEndpointUri is { } endpointUri
                ? new InformationModel.EasyUAPublishSubscribeClient().AccessOrLoadReadOnlyConfiguration(new UAEndpointDescriptor(endpointUri),
                    InformationModel.UAPubSubConfigurationAccessMethod.Automatic).GetPubSubConfigurationElement()
                : arguments.ResolverPublisherFileResourceUri is { } fileResourceUri ? LoadConfiguration(fileResourceUri) : null;
            var logical = publisherConfiguration is null ? null : ResolveLogically(arguments, publisherConfiguration);
            if (logical is null && (arguments.ConnectionName ?? arguments.WriterGroupName ?? arguments.DataSetWriterName ?? arguments.PublishedDataSetName) is not null)
                throw new ArgumentException("Connection, writer group, dataset writer and published dataset names need a publisher configuration (file or endpoint) to be resolved.");
            var text = logical?.Address ?? arguments.ConnectionResourceAddress;
            if (string.IsNullOrWhiteSpace(text))
                throw new ArgumentException("No connection address is given (e.g. opc.udp://239.0.0.1:4840 or mqtt://localhost).");
            if (!Uri.TryCreate(text, UriKind.Absolute, out var address) || address.Host.Length == 0)
                throw new ArgumentException($"\"{text}\" is not a valid connection address (e.g. opc.udp://239.0.0.1:4840 or mqtt://localhost).");
            var profile = logical?.Profile ?? arguments.TransportProfile;
            var (automatic, fits) = address.Scheme switch
            {
                "opc.udp" => (UAPubSubTransportProfile.UdpUadp, profile is UAPubSubTransportProfile.UdpUadp),
                "mqtt" => (UAPubSubTransportProfile.MqttAutoOrUadp, profile.ToString().StartsWith("Mqtt", StringComparison.Ordinal)),
                "opc.eth" => throw new NotSupportedException(
                    "The Ethernet transport (opc.eth) is not supported: it needs raw Ethernet frames. Use opc.udp or mqtt."),
                _ => throw new ArgumentException($"The scheme of \"{text}\" is not a PubSub transport (opc.udp, opc.eth or mqtt)."),
            };
            if (profile != UAPubSubTransportProfile.Automatic && !fits)
                throw new ArgumentException($"The transport profile {profile} does not fit the address \"{text}\".");
            var multicastInterface = configuration?[MulticastInterfaceKey];
            return new UAResolvedSubscription
            {
                Address = address,
                Queue = address.Scheme == "mqtt" ? arguments.BrokerQueueName ?? logical?.Queue ?? "#" : null,
                Profile = profile == UAPubSubTransportProfile.Automatic ? automatic : profile,
                MulticastInterface = string.IsNullOrEmpty(multicastInterface) ? null
                    : IPAddress.TryParse(multicastInterface, out var interfaceAddress) ? interfaceAddress
                    : throw new FormatException($"The setting {MulticastInterfaceKey} is not an IP address: \"{multicastInterface}\"."),
                PublisherId = arguments.PublisherId ?? logical?.PublisherId,
                WriterGroupId = logical?.WriterGroupId,
                DataSetWriterId = arguments.DataSetWriterId ?? logical?.DataSetWriterId,
                OriginPattern = arguments.OriginPattern,
                Fields = logical?.Fields,
            };
        }

        private sealed record LogicalResolution(string? Address, UAPubSubTransportProfile Profile, string? Queue,
            object? PublisherId, ushort WriterGroupId, ushort DataSetWriterId, IReadOnlyList<UAResolvedField>? Fields);

        /// <summary>The publisher configuration in a file, given by its path or URI (file, http or https).</summary>
        private static UAPubSubConfigurationElement LoadConfiguration(string fileResourceUri)
        {
            var uri = Uri.TryCreate(fileResourceUri, UriKind.Absolute, out var absolute) ? absolute : null;
            using var stream = uri?.Scheme is "http" or "https"
                ? new MemoryStream(new HttpClient().GetByteArrayAsync(uri).GetAwaiter().GetResult())
                : (Stream)File.OpenRead(uri?.IsFile == true ? uri.LocalPath : fileResourceUri);
            return UABinaryPubSubConfigurationDecoder.Decode(stream);
        }

        /// <summary>The first dataset writer of the configuration that the given names (those given) select.</summary>
        private static LogicalResolution ResolveLogically(UASubscribeDataSetArguments arguments, UAPubSubConfigurationElement configuration)
        {
            static bool Fits(string? name, string actual) => name is null || name == actual;
            var match = (from connection in configuration.Connections
                         where Fits(arguments.ConnectionName, connection.Name)
                         from writerGroup in connection.WriterGroups
                         where Fits(arguments.WriterGroupName, writerGroup.Name)
                         from writer in writerGroup.DataSetWriters
                         where Fits(arguments.DataSetWriterName, writer.Name) && Fits(arguments.PublishedDataSetName, writer.DataSetName ?? "")
                         select (connection, writerGroup, writer)).FirstOrDefault();
            if (match.writer is null)
                throw new ArgumentException("No dataset writer of the publisher configuration fits " +
                    $"(connection {arguments.ConnectionName ?? "*"}, writer group {arguments.WriterGroupName ?? "*"}, " +
                    $"dataset writer {arguments.DataSetWriterName ?? "*"}, published dataset {arguments.PublishedDataSetName ?? "*"}).");
            var (publisherConnection, group, dataSetWriter) = match;
            var profileUri = publisherConnection.TransportProfileUri ?? "";
            var profile = profileUri.EndsWith("pubsub-udp-uadp", StringComparison.Ordinal) ? UAPubSubTransportProfile.UdpUadp
                : profileUri.EndsWith("pubsub-mqtt-uadp", StringComparison.Ordinal) ? UAPubSubTransportProfile.MqttUadp
                : profileUri.EndsWith("pubsub-mqtt-json", StringComparison.Ordinal) ? UAPubSubTransportProfile.MqttJson
                : profileUri.EndsWith("pubsub-eth-uadp", StringComparison.Ordinal) ? UAPubSubTransportProfile.EthUadp
                : UAPubSubTransportProfile.Automatic;
            string? QueueOf(UAPubSubSettingsElement? settings) =>
                settings?["QueueName"] as string is { Length: > 0 } queue ? queue : null;
            var metaData = dataSetWriter.DataSetName is { } dataSetName && configuration.PublishedDataSets.Contains(dataSetName)
                ? configuration.PublishedDataSets[dataSetName].DataSetMetaData
                : null;
            return new LogicalResolution(publisherConnection.Address?.Url, profile,
                QueueOf(dataSetWriter.TransportSettings) ?? QueueOf(group.TransportSettings), publisherConnection.PublisherId,
                group.WriterGroupId, dataSetWriter.DataSetWriterId,
                metaData?.Fields.Select(f => new UAResolvedField(f.Name ?? "", f.DataSetFieldId, f.BuiltInType, f.ValueRank)).ToList());
        }

        /// <summary>Decodes by the profile; the automatic profiles look at the first byte ('{' or '[' is JSON).</summary>
        internal static UANetworkMessage Decode(byte[] payload, UAResolvedSubscription resolved)
        {
            var json = resolved.Profile switch
            {
                UAPubSubTransportProfile.MqttJson => true,
                UAPubSubTransportProfile.MqttAutoOrUadp =>
                    payload.SkipWhile(b => b is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n').FirstOrDefault() is (byte)'{' or (byte)'[',
                UAPubSubTransportProfile.MqttAutoOrJson => payload.Length == 0 || (payload[0] & 0x0F) != 1,
                _ => false,
            };
            return json ? JsonDecoder.Decode(payload, resolved.FieldsOf) : UadpDecoder.Decode(payload, resolved.FieldsOf);
        }

        private void Dispatch(PubSubTransport transport, byte[] payload, string origin)
        {
            lock (_lock)
                foreach (var subscription in _subscriptions.Values.Where(s => s.Transport == transport).ToList())
                {
                    try
                    {
                        Process(subscription.Resolved, subscription.Sink, payload, origin);
                    }
                    catch (Exception exception) when (exception is not OutOfMemoryException)
                    {
                        // A failing callback must not stop the reception for the others.
                        Trace.TraceError("PubSub subscription callback failed: {0}", exception);
                    }
                }
        }

        private static void Process(UAResolvedSubscription resolved, Sink sink, byte[] payload, string origin)
        {
            if (!resolved.OriginMatches(origin))
                return;
            var capture = sink.Capture;
            var types = capture is null ? UAPubSubCaptureTypes.None : sink.CaptureTypes;
            if (types.HasFlag(UAPubSubCaptureTypes.TransportMessage))
                capture!(new UAPubSubCaptureEventArgs(
                    new UACaptureHeader { CaptureType = UAPubSubCaptureTypes.TransportMessage, Origin = origin }, payload));
            UANetworkMessage message;
            try
            {
                message = Decode(payload, resolved);
            }
            catch (Exception exception) when (exception is FormatException or NotSupportedException)
            {
                if (types.HasFlag(UAPubSubCaptureTypes.NetworkMessage))
                    capture!(new UAPubSubCaptureEventArgs(
                        new UACaptureHeader { CaptureType = UAPubSubCaptureTypes.NetworkMessage, Origin = origin }, payload, exception));
                sink.Failure?.Invoke(new UADataSetHeader { Origin = origin }, exception);
                return;
            }
            if (!resolved.PublisherIdMatches(message) || resolved.WriterGroupId is { } group && message.WriterGroupId != group)
                return;
            if (types.HasFlag(UAPubSubCaptureTypes.NetworkMessage))
                capture!(new UAPubSubCaptureEventArgs(new UACaptureHeader
                {
                    CaptureType = UAPubSubCaptureTypes.NetworkMessage, Origin = origin, MessageEncoding = message.Encoding,
                    PublisherId = message.PublisherId, WriterGroupId = message.WriterGroupId, MessageType = message.MessageType,
                }, message));
            foreach (var dataSetMessage in message.DataSetMessages)
            {
                if (resolved.DataSetWriterId is { } writer && dataSetMessage.DataSetWriterId != writer)
                    continue;
                var header = new UADataSetHeader
                {
                    Origin = origin, MessageEncoding = message.Encoding, PublisherId = message.PublisherId,
                    WriterGroupId = message.WriterGroupId, DataSetWriterId = dataSetMessage.DataSetWriterId,
                    DataSetClassId = message.DataSetClassId, DataSetMessageType = dataSetMessage.MessageType,
                    SequenceNumber = dataSetMessage.SequenceNumber, Timestamp = dataSetMessage.Timestamp ?? message.Timestamp,
                };
                if (types.HasFlag(UAPubSubCaptureTypes.DataSetMessage))
                    capture!(new UAPubSubCaptureEventArgs(new UACaptureHeader
                    {
                        CaptureType = UAPubSubCaptureTypes.DataSetMessage, Origin = origin, MessageEncoding = message.Encoding,
                        PublisherId = message.PublisherId, WriterGroupId = message.WriterGroupId,
                        DataSetWriterId = dataSetMessage.DataSetWriterId, MessageType = dataSetMessage.MessageType,
                    }, dataSetMessage, dataSetMessage.Exception));
                sink.DataSet?.Invoke(header, dataSetMessage);
            }
        }
    }
}
