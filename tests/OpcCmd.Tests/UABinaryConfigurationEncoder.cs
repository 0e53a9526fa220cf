using System.Text;

namespace OpcCmd.Tests;

/// <summary>
/// A small OPC UA Binary encoder (Part 6) of the PubSub configuration subset that the program decodes (Part 14), to make
/// the files the tests load, as an OPC UA tool's export would be.
/// </summary>
internal sealed class UABinaryConfigurationEncoder
{
    private readonly MemoryStream _stream = new();

    public byte[] ToArray() => _stream.ToArray();

    #region Built-in types

    public UABinaryConfigurationEncoder Bytes(params byte[] bytes)
    {
        _stream.Write(bytes);
        return this;
    }

    public UABinaryConfigurationEncoder Boolean(bool value) => Bytes(value ? (byte)1 : (byte)0);
    /// <summary>
    /// BitConverter uses the host's byte order, which matches UA Binary's little-endian only on
    /// little-endian hosts.
    /// </summary>
    public UABinaryConfigurationEncoder UInt16(ushort value) => Bytes(BitConverter.GetBytes(value));
    public UABinaryConfigurationEncoder Int32(int value) => Bytes(BitConverter.GetBytes(value));
    public UABinaryConfigurationEncoder UInt32(uint value) => Bytes(BitConverter.GetBytes(value));
    public UABinaryConfigurationEncoder Double(double value) => Bytes(BitConverter.GetBytes(value));
    public UABinaryConfigurationEncoder Guid(Guid value) => Bytes(value.ToByteArray());

    /// <summary>
    /// A null string is length -1, and an empty one is length 0 with no bytes.
    /// </summary>
    public UABinaryConfigurationEncoder String(string? value) =>
        value is null ? Int32(-1) : Int32(Encoding.UTF8.GetByteCount(value)).Bytes(Encoding.UTF8.GetBytes(value));

    /// <summary>A numeric node ID of namespace 0, in the four-byte form.</summary>
    public UABinaryConfigurationEncoder NodeId(ushort id) => Bytes(1, 0).UInt16(id);

    /// <summary>
    /// Encoding mask 0 has neither locale nor text, and mask 2 has text only.
    /// </summary>
    public UABinaryConfigurationEncoder LocalizedText(string? text) => text is null ? Bytes(0) : Bytes(2).String(text);

    public UABinaryConfigurationEncoder Array<T>(IReadOnlyCollection<T>? items, Action<T> write)
    {
        // A null array is encoded as length -1, and an empty one as 0.
        Int32(items?.Count ?? -1);
        foreach (var item in items ?? [])
            write(item);
        return this;
    }

    /// <summary>A binary-encoded extension object; an absent body gives the null extension object.</summary>
    public UABinaryConfigurationEncoder ExtensionObject(ushort encodingId, Action<UABinaryConfigurationEncoder>? body)
    {
        // The null extension object is a two-byte node ID of 0 followed by encoding byte 0, three
        // bytes in all.
        if (body is null)
            return Bytes(0, 0, 0);
        // The body is encoded separately first because its Int32 byte length must come before it.
        // Encoding byte 1 marks a binary body.
        var inner = new UABinaryConfigurationEncoder();
        body(inner);
        var bytes = inner.ToArray();
        return NodeId(encodingId).Bytes(1).Int32(bytes.Length).Bytes(bytes);
    }

    #endregion

    #region PubSub structures

    public record Field(string Name, byte BuiltInType);
    public record DataSet(string Name, string[]? Folder, Field[] Fields, ushort[] Variables);
    public record Writer(string Name, ushort Id, string DataSetName);
    public record WriterGroup(string Name, ushort Id, double PublishingInterval, string? QueueName, Writer[] Writers);
    public record Connection(string Name, object PublisherId, string ProfileUri, string Url, WriterGroup[] WriterGroups);

    /// <summary>A UABinaryFileDataType whose body is the PubSubConfigurationDataType.</summary>
    public static byte[] File(DataSet[] dataSets, Connection[] connections) =>
        new UABinaryConfigurationEncoder().ExtensionObject(15422, e => e
            .Int32(-1).Int32(-1).Int32(-1).Int32(-1) // Namespaces, StructureDataTypes, EnumDataTypes, SimpleDataTypes
            .String(null).Int32(-1) // SchemaLocation, FileHeader
            .Bytes(22).ExtensionObject(21154, c => c // Body: a variant of an extension object
                .Array(dataSets, c.WriteDataSet)
                .Array(connections, c.WriteConnection)
                .Boolean(true))).ToArray();

    private void WriteDataSet(DataSet dataSet) => String(dataSet.Name).Array(dataSet.Folder, f => String(f))
        .Int32(-1).Int32(-1).Int32(-1).Int32(-1) // DataSetMetaData: the schema header
        .String(dataSet.Name).LocalizedText(null)
        .Array(dataSet.Fields, f => String(f.Name).LocalizedText("field " + f.Name).UInt16(0).Bytes(f.BuiltInType)
            .NodeId(f.BuiltInType).Int32(-1).Int32(-1).UInt32(0).Guid(System.Guid.NewGuid()).Int32(-1))
        .Guid(System.Guid.Empty).UInt32(1).UInt32(0) // DataSetClassId, ConfigurationVersion
        .Int32(-1) // ExtensionFields
        .ExtensionObject(15679, s => s.Array(dataSet.Variables, v => s // PublishedDataItemsDataType
            .NodeId(v).UInt32(13).Double(250).UInt32(0).Double(0).String(null).Bytes(0).Int32(-1)));

    private void WriteConnection(Connection connection)
    {
        String(connection.Name).Boolean(true);
        // The (ushort) unboxing needs a boxed ushort; any other non-string publisher ID throws
        // InvalidCastException. A string ID is a String variant (type 12), anything else a UInt16
        // variant (type 5).
        _ = connection.PublisherId is string id ? Bytes(12).String(id) : Bytes(5).UInt16((ushort)connection.PublisherId);
        String(connection.ProfileUri)
            .ExtensionObject(21152, a => a.String(null).String(connection.Url)) // NetworkAddressUrlDataType
            .Int32(-1).ExtensionObject(0, null)
            .Array(connection.WriterGroups, g => String(g.Name).Boolean(true).Int32(1).String(null).Int32(-1).UInt32(1400).Int32(-1)
                .UInt16(g.Id).Double(g.PublishingInterval).Double(1000).Bytes(0).Int32(-1).String(null)
                .ExtensionObject(15727, g.QueueName is null ? null : t => t // BrokerWriterGroupTransportDataType
                    .String(g.QueueName).String(null).String(null).Int32(0))
                .ExtensionObject(15715, m => m.UInt32(0).Int32(0).UInt32(0x43).Double(0).Int32(-1)) // UADP group message
                .Array(g.Writers, w => String(w.Name).Boolean(true).UInt16(w.Id).UInt32(0).UInt32(1).String(w.DataSetName)
                    .Int32(-1).ExtensionObject(0, null)
                    .ExtensionObject(15717, m => m.UInt32(0x21).UInt16(0).UInt16(0).UInt16(0)))) // UADP writer message
            .Int32(-1); // ReaderGroups
    }

    #endregion
}
