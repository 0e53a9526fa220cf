// Stand-in for the SDK's PubSub engine: decoded network and dataset messages, and what resolution gives a subscription.
using System.Globalization;
using System.Net;
using OpcLabs.BaseLib.Extensions.Internal;
using OpcLabs.EasyOpc.UA.PubSub.OperationModel;

namespace OpcLabs.EasyOpc.UA.PubSub.Engine
{
    /// <summary>A decoded network message (UADP or JSON); discovery and metadata messages carry no dataset messages.</summary>
    internal sealed class UANetworkMessage
    {
        public string Encoding { get; init; } = "UADP";
        public string MessageType { get; set; } = "ua-data";
        public object? PublisherId { get; set; }
        public ushort? WriterGroupId { get; set; }
        public Guid? DataSetClassId { get; set; }
        public ushort? SequenceNumber { get; set; }
        public DateTime? Timestamp { get; set; }
        public List<UADataSetMessage> DataSetMessages { get; } = new();

        public override string ToString() =>
            $"{Encoding} {MessageType}, PublisherId={UAPubSubHeader.FormatPublisherId(PublisherId)}" +
            (WriterGroupId is { } group ? $", WriterGroupId={group}" : "") +
            (SequenceNumber is { } n ? $", #{n}" : "") +
            $", {DataSetMessages.Count} dataset message(s)" +
            (DataSetMessages.Count == 0 ? "" : " from writer(s) " + string.Join(" ", DataSetMessages.Select(m => m.DataSetWriterId?.ToString(CultureInfo.InvariantCulture) ?? "?")));
    }

    /// <summary>A decoded dataset message; <see cref="Exception"/> tells why its fields could not be decoded.</summary>
    internal sealed class UADataSetMessage
    {
        public ushort? DataSetWriterId { get; set; }
        /// <summary>KeyFrame, DeltaFrame, Event or KeepAlive.</summary>
        public string MessageType { get; set; } = "KeyFrame";
        public uint? SequenceNumber { get; set; }
        public DateTime? Timestamp { get; set; }
        public UAStatusCode? Status { get; set; }
        public UADataSetData? Data { get; set; }
        public Exception? Exception { get; set; }

        public override string ToString() =>
            $"{MessageType}" + (DataSetWriterId is { } id ? $" of writer {id}" : "") + (SequenceNumber is { } n ? $", #{n}" : "") +
            (Status is { IsGood: false } status ? $", status {status}" : "") +
            (Exception is not null ? ", *** " + Exception.Message : Data is null ? "" : ": " + Data);
    }

    /// <summary>A field of a dataset's metadata.</summary>
    internal sealed record UAResolvedField(string Name, Guid DataSetFieldId, UABuiltInType BuiltInType, int ValueRank);

    /// <summary>The physical parameters of a subscription, after resolution of any logical names.</summary>
    internal sealed class UAResolvedSubscription
    {
        public required Uri Address { get; init; }
        public string? Queue { get; init; }
        public UAPubSubTransportProfile Profile { get; init; }
        public IPAddress? MulticastInterface { get; init; }
        public object? PublisherId { get; init; }
        public ushort? WriterGroupId { get; init; }
        public ushort? DataSetWriterId { get; init; }
        public string? OriginPattern { get; init; }
        /// <summary>The metadata of the dataset of <see cref="DataSetWriterId"/>; null when not known.</summary>
        public IReadOnlyList<UAResolvedField>? Fields { get; init; }

        public bool IsMqtt => Address.Scheme == "mqtt";

        /// <summary>Subscriptions with the same key share one transport.</summary>
        public string TransportKey => $"{Address.GetLeftPart(UriPartial.Authority)}|{Queue}|{MulticastInterface}";

        public bool OriginMatches(string origin) => OriginPattern is null || origin.MatchPattern(OriginPattern, ignoreCase: true);

        /// <summary>
        /// UADP publisher IDs match by type and value; JSON carries them as text, which matches the filter's text.
        /// </summary>
        public bool PublisherIdMatches(UANetworkMessage message) =>
            PublisherId is null || Equals(PublisherId, message.PublisherId) ||
            message.Encoding == "JSON" && message.PublisherId is string text &&
            text == Convert.ToString(PublisherId, CultureInfo.InvariantCulture);

        /// <summary>The metadata fields for the dataset messages of a writer.</summary>
        public IReadOnlyList<UAResolvedField>? FieldsOf(ushort? dataSetWriterId) =>
            DataSetWriterId is null || dataSetWriterId == DataSetWriterId ? Fields : null;
    }
}
