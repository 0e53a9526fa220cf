// Stand-in for the SDK's PubSub subscription arguments (physical connection, filters, logical names and resolver).
using System.Text;

namespace OpcLabs.EasyOpc.UA.PubSub.OperationModel
{
    /// <summary>The transport and message mapping of a connection (OPC UA Part 14, 7.3 and 7.2).</summary>
    public enum UAPubSubTransportProfile
    {
        /// <summary>Chosen from the scheme of the address: UdpUadp, EthUadp or MqttAutoOrUadp.</summary>
        Automatic,
        EthUadp,
        MqttAutoOrJson,
        MqttAutoOrUadp,
        MqttJson,
        MqttUadp,
        UdpUadp,
    }

    /// <summary>
    /// What to subscribe to: either physically (connection address, broker queue, transport profile and filters), or
    /// logically (names in a publisher's configuration, which a resolver turns into the physical parameters).
    /// </summary>
    public class UASubscribeDataSetArguments : ICloneable
    {
        /// <summary>The connection address, e.g. <c>opc.udp://239.0.0.1:4840</c> or <c>mqtt://localhost:1883</c>.</summary>
        public string? ConnectionResourceAddress { get; set; }

        /// <summary>The broker queue (MQTT topic, wildcards allowed).</summary>
        public string? BrokerQueueName { get; set; }

        public UAPubSubTransportProfile TransportProfile { get; set; }

        /// <summary>Only messages of this publisher (Byte, UInt16, UInt32, UInt64 or String); null = any.</summary>
        public object? PublisherId { get; set; }

        /// <summary>Only dataset messages of this writer; null = any.</summary>
        public ushort? DataSetWriterId { get; set; }

        /// <summary>Only messages whose origin (sender address, or MQTT topic) matches this wildcard pattern.</summary>
        public string? OriginPattern { get; set; }

        /// <summary>A publisher configuration file (path or URI) that resolves the logical names.</summary>
        public string? ResolverPublisherFileResourceUri { get; set; }

        /// <summary>A publisher's OPC UA server endpoint whose PubSub configuration resolves the logical names.</summary>
        public string? ResolverPublisherEndpointUri { get; set; }

        public string? ConnectionName { get; set; }
        public string? WriterGroupName { get; set; }
        public string? DataSetWriterName { get; set; }
        public string? PublishedDataSetName { get; set; }

        public object Clone() => MemberwiseClone();

        public override string ToString()
        {
            var text = new StringBuilder(ConnectionResourceAddress ?? "(no address)");
            void Add(string name, object? value)
            {
                if (value is not null)
                    text.Append($", {name}={value}");
            }
            Add("Queue", BrokerQueueName);
            Add("Profile", TransportProfile == UAPubSubTransportProfile.Automatic ? null : TransportProfile);
            Add("PublisherId", PublisherId is null ? null : UAPubSubHeader.FormatPublisherId(PublisherId));
            Add("DataSetWriterId", DataSetWriterId);
            Add("Origin", OriginPattern);
            Add("File", ResolverPublisherFileResourceUri);
            Add("Endpoint", ResolverPublisherEndpointUri);
            Add("Connection", ConnectionName);
            Add("WriterGroup", WriterGroupName);
            Add("DataSetWriter", DataSetWriterName);
            Add("PublishedDataSet", PublishedDataSetName);
            return text.ToString();
        }
    }
}
