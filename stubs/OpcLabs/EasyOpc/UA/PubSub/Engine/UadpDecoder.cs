// Stand-in for the SDK's UADP message mapping (OPC UA Part 14, 7.2.4): decoding of network and dataset messages.
using OpcLabs.EasyOpc.UA.PubSub.Internal;
using OpcLabs.EasyOpc.UA.PubSub.OperationModel;

namespace OpcLabs.EasyOpc.UA.PubSub.Engine
{
    internal static class UadpDecoder
    {
        /// <summary>
        /// Decodes a UADP network message. A message that cannot be decoded throws (FormatException, or
        /// NotSupportedException for chunked and secured messages); a dataset message whose fields cannot be decoded
        /// carries the exception.
        /// </summary>
        public static UANetworkMessage Decode(byte[] data, Func<ushort?, IReadOnlyList<UAResolvedField>?> fieldsOf)
        {
            var reader = new UABinaryReader(data);
            var flags = reader.ReadByte();
            if ((flags & 0x0F) != 1)
                throw new FormatException($"This is not a UADP network message (version {flags & 0x0F}; 1 is expected).");
            var flags1 = (flags & 0x80) != 0 ? reader.ReadByte() : 0;
            var flags2 = (flags1 & 0x80) != 0 ? reader.ReadByte() : 0;
            if ((flags2 & 0x01) != 0)
                throw new NotSupportedException("The network message is a chunk of a larger message; chunks are not put together.");
            var type = (flags2 >> 2) & 0x07;
            var message = new UANetworkMessage
            {
                Encoding = "UADP",
                MessageType = type switch { 0 => "ua-data", 1 => "DiscoveryRequest", 2 => "DiscoveryResponse", _ => $"Type{type}" },
            };
            if ((flags & 0x10) != 0)
                message.PublisherId = (flags1 & 0x07) switch
                {
                    0 => reader.ReadByte(),
                    1 => reader.ReadUInt16(),
                    2 => reader.ReadUInt32(),
                    3 => reader.ReadUInt64(),
                    4 => reader.ReadString() ?? "",
                    var t => throw new FormatException($"Unknown publisher ID type {t}."),
                };
            if ((flags1 & 0x08) != 0)
                message.DataSetClassId = reader.ReadGuid();
            if ((flags & 0x20) != 0)
            {
                var groupFlags = reader.ReadByte();
                if ((groupFlags & 0x01) != 0)
                    message.WriterGroupId = reader.ReadUInt16();
                if ((groupFlags & 0x02) != 0)
                    reader.ReadUInt32(); // GroupVersion
                if ((groupFlags & 0x04) != 0)
                    reader.ReadUInt16(); // NetworkMessageNumber
                if ((groupFlags & 0x08) != 0)
                    message.SequenceNumber = reader.ReadUInt16();
            }
            ushort[]? writerIds = null;
            if ((flags & 0x40) != 0 && type == 0)
            {
                writerIds = new ushort[reader.ReadByte()];
                for (var i = 0; i < writerIds.Length; i++)
                    writerIds[i] = reader.ReadUInt16();
            }
            if ((flags1 & 0x20) != 0)
                message.Timestamp = reader.ReadDateTime();
            if ((flags1 & 0x40) != 0)
                reader.ReadUInt16(); // PicoSeconds
            if ((flags2 & 0x02) != 0)
                reader.Position += reader.ReadUInt16(); // PromotedFields
            if ((flags1 & 0x10) != 0)
                throw new NotSupportedException("The network message is secured (signed or encrypted); secured messages are not decoded.");
            if (type != 0)
                return message;

            // Without a payload header there is one dataset message; with several, their sizes come first.
            var count = writerIds?.Length ?? 1;
            var sizes = new int[count];
            for (var i = 0; i < count; i++)
                sizes[i] = count > 1 ? reader.ReadUInt16() : reader.Remaining;
            for (var i = 0; i < count; i++)
            {
                var dataSetMessage = new UADataSetMessage { DataSetWriterId = writerIds?[i] };
                var start = reader.Position;
                try
                {
                    DecodeDataSetMessage(new UABinaryReader(data, start, sizes[i]), dataSetMessage, fieldsOf(dataSetMessage.DataSetWriterId));
                }
                catch (Exception exception) when (exception is FormatException or NotSupportedException)
                {
                    dataSetMessage.Exception = exception;
                }
                reader.Position = start + sizes[i];
                message.DataSetMessages.Add(dataSetMessage);
            }
            return message;
        }

        private static void DecodeDataSetMessage(UABinaryReader reader, UADataSetMessage message, IReadOnlyList<UAResolvedField>? fields)
        {
            var flags1 = reader.ReadByte();
            var flags2 = (flags1 & 0x80) != 0 ? reader.ReadByte() : 0;
            var encoding = (flags1 >> 1) & 0x03;
            message.MessageType = (flags2 & 0x0F) switch
            {
                0 => "KeyFrame",
                1 => "DeltaFrame",
                2 => "Event",
                3 => "KeepAlive",
                var t => throw new FormatException($"Unknown dataset message type {t}."),
            };
            if ((flags1 & 0x08) != 0)
                message.SequenceNumber = reader.ReadUInt16();
            if ((flags2 & 0x10) != 0)
                message.Timestamp = reader.ReadDateTime();
            if ((flags2 & 0x20) != 0)
                reader.ReadUInt16(); // PicoSeconds
            if ((flags1 & 0x10) != 0)
                message.Status = new UAStatusCode((uint)reader.ReadUInt16() << 16);
            if ((flags1 & 0x20) != 0)
                reader.ReadUInt32(); // ConfigurationVersion MajorVersion
            if ((flags1 & 0x40) != 0)
                reader.ReadUInt32(); // ConfigurationVersion MinorVersion
            if ((flags1 & 0x01) == 0)
                throw new FormatException("The dataset message is marked as not valid.");
            if (message.MessageType == "KeepAlive")
                return;
            if (encoding == 3)
                throw new FormatException("The dataset message uses a reserved field encoding.");
            if (encoding == 1 && fields is null)
                throw new NotSupportedException("The fields are in RawData encoding, which cannot be decoded without the dataset metadata.");

            var byName = new UAFieldDataDictionary<string>();
            var byId = fields is null ? null : new UAFieldDataDictionary<Guid>();
            var delta = message.MessageType == "DeltaFrame";
            var count = encoding == 1 && !delta ? fields!.Count : reader.ReadUInt16();
            for (var i = 0; i < count; i++)
            {
                int index = delta ? reader.ReadUInt16() : i;
                var field = fields is not null && index < fields.Count ? fields[index] : null;
                var fieldData = encoding switch
                {
                    0 => new UADataSetFieldData(reader.ReadVariant()),
                    2 => FromDataValue(reader.ReadDataValue()),
                    _ => new UADataSetFieldData(ReadRaw(reader, field ??
                        throw new FormatException($"The metadata has no field with index {index}."))),
                };
                byName[field?.Name ?? "#" + index] = fieldData;
                if (field is not null)
                    byId![field.DataSetFieldId] = fieldData;
            }
            message.Data = new UADataSetData(byName, byId);
        }

        private static UADataSetFieldData FromDataValue(UABinaryDataValue value) =>
            new(value.Value, value.StatusCode, value.SourceTimestamp);

        private static object? ReadRaw(UABinaryReader reader, UAResolvedField field) =>
            field.ValueRank >= 1 ? reader.ReadArray(() => reader.ReadValue(field.BuiltInType)) : reader.ReadValue(field.BuiltInType);
    }
}
