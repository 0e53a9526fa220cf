// Stand-in for the SDK's PubSub headers, dataset data and dataset message event arguments.
using System.Globalization;
using OpcLabs.EasyOpc.UA.PubSub.Internal;

namespace OpcLabs.EasyOpc.UA.PubSub.OperationModel
{
    /// <summary>
    /// What identifies the source of PubSub messages. Two headers are equal when their identifying parts are
    /// (sequence numbers and timestamps are not among them), so that distinct headers can be counted.
    /// </summary>
    public abstract class UAPubSubHeader : ICloneable
    {
        /// <summary>Where the message came from: the sender's address and port (UDP), or the topic (MQTT).</summary>
        public string Origin { get; set; } = "";

        /// <summary>"UADP" or "JSON"; null when not decoded.</summary>
        public string? MessageEncoding { get; set; }

        public object? PublisherId { get; set; }

        public ushort? WriterGroupId { get; set; }

        public ushort? DataSetWriterId { get; set; }

        public abstract object Clone();

        /// <summary>A publisher ID as typed on the command line, e.g. <c>[UInt16]30</c>.</summary>
        public static string FormatPublisherId(object? publisherId) =>
            publisherId is null ? "(none)" : $"[{publisherId.GetType().Name}]{Convert.ToString(publisherId, CultureInfo.InvariantCulture)}";

        protected virtual IEnumerable<object?> IdentityParts() =>
            new object?[] { Origin, MessageEncoding, PublisherId, WriterGroupId, DataSetWriterId };

        public override bool Equals(object? obj) =>
            obj is UAPubSubHeader other && other.GetType() == GetType() && IdentityParts().SequenceEqual(other.IdentityParts());

        public override int GetHashCode() =>
            IdentityParts().Aggregate(GetType().GetHashCode(), (hash, part) => HashCode.Combine(hash, part));

        public override string ToString()
        {
            var parts = new List<string> { $"Origin={Origin}" };
            if (MessageEncoding is not null)
                parts.Add(MessageEncoding);
            if (PublisherId is not null)
                parts.Add("PublisherId=" + FormatPublisherId(PublisherId));
            if (WriterGroupId is not null)
                parts.Add($"WriterGroupId={WriterGroupId}");
            if (DataSetWriterId is not null)
                parts.Add($"DataSetWriterId={DataSetWriterId}");
            return string.Join(", ", parts);
        }
    }

    /// <summary>The header of a dataset message, with the parts of its network message that identify it.</summary>
    public class UADataSetHeader : UAPubSubHeader
    {
        public UADataSetHeader() { }

        public UADataSetHeader(UADataSetHeader other)
        {
            Origin = other.Origin;
            MessageEncoding = other.MessageEncoding;
            PublisherId = other.PublisherId;
            WriterGroupId = other.WriterGroupId;
            DataSetWriterId = other.DataSetWriterId;
            DataSetClassId = other.DataSetClassId;
            DataSetMessageType = other.DataSetMessageType;
            SequenceNumber = other.SequenceNumber;
            Timestamp = other.Timestamp;
        }

        public Guid? DataSetClassId { get; set; }

        /// <summary>KeyFrame, DeltaFrame, Event or KeepAlive; null when not decoded.</summary>
        public string? DataSetMessageType { get; set; }

        /// <summary>Not part of the identity.</summary>
        public uint? SequenceNumber { get; set; }

        /// <summary>Not part of the identity.</summary>
        public DateTime? Timestamp { get; set; }

        public override object Clone() => new UADataSetHeader(this);

        protected override IEnumerable<object?> IdentityParts() =>
            base.IdentityParts().Concat(new object?[] { DataSetClassId, DataSetMessageType });

        public override string ToString() =>
            base.ToString() + (DataSetClassId is { } id ? $", DataSetClassId={id}" : "") +
            (DataSetMessageType is null ? "" : ", " + DataSetMessageType);
    }

    /// <summary>The value of a field with its status and source timestamp.</summary>
    public class UADataSetFieldData
    {
        public UADataSetFieldData(object? value, UAStatusCode? statusCode = null, DateTime? sourceTimestamp = null)
        {
            Value = value;
            StatusCode = statusCode ?? new UAStatusCode();
            SourceTimestamp = sourceTimestamp;
        }

        public object? Value { get; }

        public UAStatusCode StatusCode { get; }

        public DateTime? SourceTimestamp { get; }

        public override string ToString() =>
            UABinaryReader.Format(Value) + (StatusCode.IsGood ? "" : $" {{{StatusCode}}}") +
            (SourceTimestamp is { } t ? $" @{t.ToString("O", CultureInfo.InvariantCulture)}" : "");
    }

    /// <summary>Field data by key, in the order of the fields in the message.</summary>
    public class UAFieldDataDictionary<TKey> : OrderedDictionary<TKey, UADataSetFieldData> where TKey : notnull
    {
        public IEnumerable<KeyValuePair<TKey, UADataSetFieldData>> GetOrderedAssociations() => this;
    }

    /// <summary>
    /// The fields of a dataset message: by name (from the metadata or the JSON payload, else <c>#index</c>), and
    /// by dataset field ID when the metadata is known.
    /// </summary>
    public class UADataSetData
    {
        public UADataSetData(UAFieldDataDictionary<string> fieldDataDictionary,
            UAFieldDataDictionary<Guid>? fieldDataDictionaryById = null)
        {
            FieldDataDictionary = fieldDataDictionary;
            FieldDataDictionaryById = fieldDataDictionaryById;
        }

        public UAFieldDataDictionary<string> FieldDataDictionary { get; }

        public UAFieldDataDictionary<Guid>? FieldDataDictionaryById { get; }

        public override string ToString() => string.Join(", ", FieldDataDictionary.Select(pair => $"{pair.Key}={pair.Value}"));
    }

    /// <summary>One dataset message, or the failure to receive or decode one.</summary>
    public class EasyUADataSetMessageEventArgs : EventArgs
    {
        public EasyUADataSetMessageEventArgs(UADataSetHeader? dataSetHeader, UADataSetData? dataSetData, Exception? exception = null)
        {
            DataSetHeader = dataSetHeader;
            DataSetData = dataSetData;
            Exception = exception;
        }

        public UADataSetHeader? DataSetHeader { get; }

        /// <summary>Null for a keep-alive message or a failure.</summary>
        public UADataSetData? DataSetData { get; }

        public Exception? Exception { get; }

        public bool Succeeded => Exception is null;

        public override string ToString()
        {
            var prefix = DataSetHeader is null ? "" : DataSetHeader + (DataSetHeader.SequenceNumber is { } n ? $", #{n}" : "") + ": ";
            return Exception is not null
                ? prefix + "*** Failure: " + Exception.Message
                : prefix + (DataSetData is null ? "no data" : DataSetData.FieldDataDictionary.Count + " field(s)");
        }
    }

    /// <summary>The data of one field of a dataset message, or a failure.</summary>
    public class EasyUADataSetFieldMessageEventArgs : EventArgs
    {
        public EasyUADataSetFieldMessageEventArgs(UADataSetHeader? dataSetHeader, UADataSetFieldDescriptor fieldDescriptor,
            UADataSetFieldData? fieldData, Exception? exception = null)
        {
            DataSetHeader = dataSetHeader;
            FieldDescriptor = fieldDescriptor;
            FieldData = fieldData;
            Exception = exception;
        }

        public UADataSetHeader? DataSetHeader { get; }

        public UADataSetFieldDescriptor FieldDescriptor { get; }

        public UADataSetFieldData? FieldData { get; }

        public Exception? Exception { get; }

        public bool Succeeded => Exception is null;

        public override string ToString() =>
            $"{FieldDescriptor} = " + (Exception is not null ? "*** Failure: " + Exception.Message : FieldData?.ToString()) +
            (DataSetHeader is null ? "" : $" ({DataSetHeader})");
    }
}
