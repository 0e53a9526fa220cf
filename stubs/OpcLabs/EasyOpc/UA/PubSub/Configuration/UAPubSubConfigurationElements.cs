// Stand-in for the SDK's PubSub configuration elements (the configuration structures of OPC UA Part 14, read-only).
using System.Collections.ObjectModel;
using OpcLabs.EasyOpc.UA.AddressSpace;

namespace OpcLabs.EasyOpc.UA.PubSub.Configuration
{
    /// <summary>A whole PubSub configuration (PubSubConfigurationDataType).</summary>
    public class UAPubSubConfigurationElement
    {
        public UAPublishedDataSetElementCollection PublishedDataSets { get; } = new();
        public UAPubSubConnectionElementCollection Connections { get; } = new();
        public bool Enabled { get; set; }
    }

    /// <summary>A PubSub connection (PubSubConnectionDataType).</summary>
    public class UAPubSubConnectionElement
    {
        public string Name { get; set; } = "";
        public bool Enabled { get; set; }
        /// <summary>Byte, UInt16, UInt32, UInt64 or String; null when not set.</summary>
        public object? PublisherId { get; set; }
        public string? TransportProfileUri { get; set; }
        public UANetworkAddressElement? Address { get; set; }
        public IReadOnlyList<KeyValuePair<string, object?>> ConnectionProperties { get; set; } = [];
        public UAPubSubSettingsElement? TransportSettings { get; set; }
        public UAWriterGroupElementCollection WriterGroups { get; } = new();
        public UAReaderGroupElementCollection ReaderGroups { get; } = new();
    }

    /// <summary>A network address given by URL (NetworkAddressUrlDataType).</summary>
    public class UANetworkAddressElement
    {
        public string? NetworkInterface { get; set; }
        public string? Url { get; set; }

        public override string ToString() =>
            string.IsNullOrEmpty(NetworkInterface) ? Url ?? "" : $"{Url} (interface {NetworkInterface})";
    }

    /// <summary>What writer and reader groups have in common (PubSubGroupDataType).</summary>
    public abstract class UAPubSubGroupElement
    {
        public string Name { get; set; } = "";
        public bool Enabled { get; set; }
        public UAMessageSecurityMode SecurityMode { get; set; }
        public string? SecurityGroupId { get; set; }
        /// <summary>The endpoint URLs of the security key services.</summary>
        public IReadOnlyList<string?> SecurityKeyServices { get; set; } = [];
        public uint MaxNetworkMessageSize { get; set; }
        public IReadOnlyList<KeyValuePair<string, object?>> GroupProperties { get; set; } = [];
        public UAPubSubSettingsElement? TransportSettings { get; set; }
        public UAPubSubSettingsElement? MessageSettings { get; set; }
    }

    /// <summary>A writer group (WriterGroupDataType).</summary>
    public class UAWriterGroupElement : UAPubSubGroupElement
    {
        public ushort WriterGroupId { get; set; }
        /// <summary>In milliseconds.</summary>
        public double PublishingInterval { get; set; }
        /// <summary>In milliseconds.</summary>
        public double KeepAliveTime { get; set; }
        public byte Priority { get; set; }
        public IReadOnlyList<string?> LocaleIds { get; set; } = [];
        public string? HeaderLayoutUri { get; set; }
        public UADataSetWriterElementCollection DataSetWriters { get; } = new();
    }

    /// <summary>A dataset writer (DataSetWriterDataType).</summary>
    public class UADataSetWriterElement
    {
        public string Name { get; set; } = "";
        public bool Enabled { get; set; }
        public ushort DataSetWriterId { get; set; }
        public UADataSetFieldContentMask DataSetFieldContentMask { get; set; }
        public uint KeyFrameCount { get; set; }
        /// <summary>The name of the published dataset that the writer publishes.</summary>
        public string? DataSetName { get; set; }
        public IReadOnlyList<KeyValuePair<string, object?>> DataSetWriterProperties { get; set; } = [];
        public UAPubSubSettingsElement? TransportSettings { get; set; }
        public UAPubSubSettingsElement? MessageSettings { get; set; }
    }

    /// <summary>A reader group (ReaderGroupDataType).</summary>
    public class UAReaderGroupElement : UAPubSubGroupElement
    {
        public UADataSetReaderElementCollection DataSetReaders { get; } = new();
    }

    /// <summary>A dataset reader (DataSetReaderDataType).</summary>
    public class UADataSetReaderElement
    {
        public string Name { get; set; } = "";
        public bool Enabled { get; set; }
        public object? PublisherId { get; set; }
        public ushort WriterGroupId { get; set; }
        public ushort DataSetWriterId { get; set; }
        public UADataSetMetaData DataSetMetaData { get; set; } = new();
        public UADataSetFieldContentMask DataSetFieldContentMask { get; set; }
        /// <summary>In milliseconds.</summary>
        public double MessageReceiveTimeout { get; set; }
        public uint KeyFrameCount { get; set; }
        public string? HeaderLayoutUri { get; set; }
        public UAMessageSecurityMode SecurityMode { get; set; }
        public string? SecurityGroupId { get; set; }
        public UAPubSubSettingsElement? TransportSettings { get; set; }
        public UAPubSubSettingsElement? MessageSettings { get; set; }
        public UAPubSubSettingsElement? SubscribedDataSet { get; set; }
    }

    /// <summary>A published dataset (PublishedDataSetDataType).</summary>
    public class UAPublishedDataSetElement
    {
        public string Name { get; set; } = "";
        /// <summary>The path of the dataset folder; empty for the root.</summary>
        public IReadOnlyList<string> DataSetFolder { get; set; } = [];
        public UADataSetMetaData DataSetMetaData { get; set; } = new();
        public IReadOnlyList<KeyValuePair<string, object?>> ExtensionFields { get; set; } = [];
        public UAPublishedDataSetSourceElement? DataSetSource { get; set; }
    }

    /// <summary>The source of a published dataset: published data items (their variables), or another kind.</summary>
    public class UAPublishedDataSetSourceElement
    {
        /// <summary>"PublishedDataItems", "PublishedEvents", or the encoding ID of a source kind not decoded.</summary>
        public string SourceType { get; set; } = "";
        public IReadOnlyList<UAPublishedVariableElement> PublishedData { get; set; } = [];

        public override string ToString() =>
            SourceType + (PublishedData.Count == 0 ? "" : ": " + string.Join(", ", PublishedData));
    }

    /// <summary>A variable of published data items (PublishedVariableDataType).</summary>
    public class UAPublishedVariableElement
    {
        public UANodeId PublishedVariable { get; set; } = UANodeId.Null;
        public uint AttributeId { get; set; }
        public double SamplingIntervalHint { get; set; }
        public uint DeadbandType { get; set; }
        public double DeadbandValue { get; set; }
        public string? IndexRange { get; set; }
        public object? SubstituteValue { get; set; }
        public IReadOnlyList<string> MetaDataProperties { get; set; } = [];

        public override string ToString() =>
            $"{PublishedVariable} (attribute {AttributeId}" + (SamplingIntervalHint > 0 ? $", {SamplingIntervalHint} ms)" : ")");
    }

    /// <summary>The metadata of a dataset (DataSetMetaDataType).</summary>
    public class UADataSetMetaData
    {
        public string? Name { get; set; }
        public string? Description { get; set; }
        public IReadOnlyList<UAFieldMetaData> Fields { get; set; } = [];
        public Guid DataSetClassId { get; set; }
        public uint MajorVersion { get; set; }
        public uint MinorVersion { get; set; }

        public override string ToString() =>
            $"{Name} (version {MajorVersion}.{MinorVersion}), {Fields.Count} field(s)" +
            (Fields.Count == 0 ? "" : ": " + string.Join(", ", Fields));
    }

    /// <summary>The metadata of one field of a dataset (FieldMetaData).</summary>
    public class UAFieldMetaData
    {
        public string? Name { get; set; }
        public string? Description { get; set; }
        public ushort FieldFlags { get; set; }
        public UABuiltInType BuiltInType { get; set; }
        public UANodeId DataType { get; set; } = UANodeId.Null;
        /// <summary>-1 for a scalar, 1 or more for an array of that many dimensions.</summary>
        public int ValueRank { get; set; }
        public IReadOnlyList<uint> ArrayDimensions { get; set; } = [];
        public uint MaxStringLength { get; set; }
        public Guid DataSetFieldId { get; set; }
        public IReadOnlyList<KeyValuePair<string, object?>> Properties { get; set; } = [];

        public override string ToString() => $"{Name} {BuiltInType}" + (ValueRank >= 0 ? "[]" : "");
    }

    /// <summary>Transport or message settings (or another structure the configuration holds): its type and fields.</summary>
    public class UAPubSubSettingsElement
    {
        public UAPubSubSettingsElement(string typeName, IReadOnlyList<KeyValuePair<string, object?>> fields)
        {
            TypeName = typeName;
            Fields = fields;
        }

        /// <summary>The name of the structure, e.g. "UadpWriterGroupMessage", or the encoding ID of one not decoded.</summary>
        public string TypeName { get; }

        public IReadOnlyList<KeyValuePair<string, object?>> Fields { get; }

        /// <summary>The value of the named field; null when there is none.</summary>
        public object? this[string fieldName] => Fields.FirstOrDefault(f => f.Key == fieldName).Value;

        public override string ToString() =>
            $"{TypeName} {{{string.Join("; ", Fields.Select(f => $"{f.Key}={Internal.UABinaryReader.Format(f.Value)}"))}}}";
    }

    /// <summary>Where a dataset writer is: its connection, writer group and name.</summary>
    public class UADataSetWriterLocator
    {
        public UADataSetWriterLocator(string connectionName, string writerGroupName, string dataSetWriterName)
        {
            ConnectionName = connectionName;
            WriterGroupName = writerGroupName;
            DataSetWriterName = dataSetWriterName;
        }

        public string ConnectionName { get; }
        public string WriterGroupName { get; }
        public string DataSetWriterName { get; }

        public override string ToString() => $"{ConnectionName}/{WriterGroupName}/{DataSetWriterName}";
    }

    public enum UAMessageSecurityMode { Invalid = 0, None = 1, Sign = 2, SignAndEncrypt = 3 }

    [Flags]
    public enum UADataSetFieldContentMask : uint
    {
        None = 0, StatusCode = 1, SourceTimestamp = 2, ServerTimestamp = 4, SourcePicoSeconds = 8,
        ServerPicoSeconds = 16, RawData = 32,
    }

    [Flags]
    public enum UAUadpNetworkMessageContentMask : uint
    {
        None = 0, PublisherId = 1, GroupHeader = 2, WriterGroupId = 4, GroupVersion = 8, NetworkMessageNumber = 16,
        SequenceNumber = 32, PayloadHeader = 64, Timestamp = 128, PicoSeconds = 256, DataSetClassId = 512,
        PromotedFields = 1024,
    }

    [Flags]
    public enum UAUadpDataSetMessageContentMask : uint
    {
        None = 0, Timestamp = 1, PicoSeconds = 2, Status = 4, MajorVersion = 8, MinorVersion = 16, SequenceNumber = 32,
    }

    [Flags]
    public enum UAJsonNetworkMessageContentMask : uint
    {
        None = 0, NetworkMessageHeader = 1, DataSetMessageHeader = 2, SingleDataSetMessage = 4, PublisherId = 8,
        DataSetClassId = 16, ReplyTo = 32, WriterGroupName = 64,
    }

    [Flags]
    public enum UAJsonDataSetMessageContentMask : uint
    {
        None = 0, DataSetWriterId = 1, MetaDataVersion = 2, SequenceNumber = 4, Timestamp = 8, Status = 16, MessageType = 32,
        DataSetWriterName = 64,
    }

    #region Collections keyed by name (each shows itself as its names)

    public sealed class UAPubSubConnectionElementCollection : KeyedCollection<string, UAPubSubConnectionElement>
    {
        protected override string GetKeyForItem(UAPubSubConnectionElement item) => item.Name;
        public override string ToString() => string.Join(", ", Items.Select(i => i.Name));
    }

    public sealed class UAWriterGroupElementCollection : KeyedCollection<string, UAWriterGroupElement>
    {
        protected override string GetKeyForItem(UAWriterGroupElement item) => item.Name;
        public override string ToString() => string.Join(", ", Items.Select(i => i.Name));
    }

    public sealed class UADataSetWriterElementCollection : KeyedCollection<string, UADataSetWriterElement>
    {
        protected override string GetKeyForItem(UADataSetWriterElement item) => item.Name;
        public override string ToString() => string.Join(", ", Items.Select(i => i.Name));
    }

    public sealed class UAReaderGroupElementCollection : KeyedCollection<string, UAReaderGroupElement>
    {
        protected override string GetKeyForItem(UAReaderGroupElement item) => item.Name;
        public override string ToString() => string.Join(", ", Items.Select(i => i.Name));
    }

    public sealed class UADataSetReaderElementCollection : KeyedCollection<string, UADataSetReaderElement>
    {
        protected override string GetKeyForItem(UADataSetReaderElement item) => item.Name;
        public override string ToString() => string.Join(", ", Items.Select(i => i.Name));
    }

    public sealed class UAPublishedDataSetElementCollection : KeyedCollection<string, UAPublishedDataSetElement>
    {
        protected override string GetKeyForItem(UAPublishedDataSetElement item) => item.Name;
        public override string ToString() => string.Join(", ", Items.Select(i => i.Name));
    }

    #endregion
}
