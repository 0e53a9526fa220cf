// Stand-in for the SDK's OPC UA Binary decoding (OPC UA Part 6, 5.2), used by the PubSub stand-ins.
using System.Buffers.Binary;
using System.Text;
using OpcLabs.EasyOpc.UA.AddressSpace;

namespace OpcLabs.EasyOpc.UA.PubSub.Internal
{
    /// <summary>An extension object as encoded: its type (encoding) ID and its body, undecoded.</summary>
    public sealed record UAExtensionObject(UANodeId TypeId, byte[]? Body);

    /// <summary>A data value as encoded; absent timestamps are null.</summary>
    public sealed record UABinaryDataValue(object? Value, UAStatusCode StatusCode, DateTime? SourceTimestamp,
        DateTime? ServerTimestamp)
    {
        public override string ToString() =>
            $"{UABinaryReader.Format(Value)} {{{StatusCode}}}" + (SourceTimestamp is { } t ? $" @{t:O}" : "");
    }

    /// <summary>Reads the OPC UA Binary encoding of built-in types from a byte array; running out of data throws.</summary>
    public sealed class UABinaryReader
    {
        private static readonly DateTime Epoch = new(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly byte[] _data;
        private readonly int _end;

        public UABinaryReader(byte[] data, int offset = 0, int? count = null)
        {
            _data = data;
            Position = offset;
            _end = count is null ? data.Length : offset + count.Value;
            if (_end > data.Length)
                throw new FormatException("The UA Binary data is shorter than its stated length.");
        }

        public int Position { get; set; }

        public int Remaining => _end - Position;

        public bool ReadBoolean() => ReadByte() != 0;
        public byte ReadByte() => Take(1)[0];
        public sbyte ReadSByte() => (sbyte)ReadByte();
        public short ReadInt16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
        public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int ReadInt32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public uint ReadUInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public long ReadInt64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
        public ulong ReadUInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public float ReadFloat() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        public double ReadDouble() => BinaryPrimitives.ReadDoubleLittleEndian(Take(8));

        public string? ReadString() => ReadByteString() is { } bytes ? Encoding.UTF8.GetString(bytes) : null;

        public byte[]? ReadByteString()
        {
            var length = ReadInt32();
            return length < 0 ? null : Take(length).ToArray();
        }

        public DateTime ReadDateTime()
        {
            var ticks = ReadInt64();
            return ticks <= 0 ? DateTime.MinValue
                : ticks >= DateTime.MaxValue.Ticks - Epoch.Ticks ? DateTime.MaxValue
                : Epoch.AddTicks(ticks);
        }

        public Guid ReadGuid() => new(Take(16));

        public UAStatusCode ReadStatusCode() => new(ReadUInt32());

        public UANodeId ReadNodeId() => ReadNodeId(ReadByte());

        public UANodeId ReadExpandedNodeId()
        {
            var encoding = ReadByte();
            var nodeId = ReadNodeId((byte)(encoding & 0x3F));
            if ((encoding & 0x80) != 0 && ReadString() is { Length: > 0 } namespaceUri)
                nodeId = new UANodeId(namespaceUri, nodeId.Identifier);
            if ((encoding & 0x40) != 0)
                ReadUInt32();
            return nodeId;
        }

        public UAQualifiedName ReadQualifiedName() => new(ReadUInt16(), ReadString() ?? "");

        /// <summary>The text of a localized text (its locale is dropped).</summary>
        public string? ReadLocalizedText()
        {
            var mask = ReadByte();
            if ((mask & 0x01) != 0)
                ReadString();
            return (mask & 0x02) != 0 ? ReadString() : null;
        }

        public UAExtensionObject ReadExtensionObject()
        {
            var typeId = ReadNodeId();
            return ReadByte() switch
            {
                0 => new UAExtensionObject(typeId, null),
                1 or 2 => new UAExtensionObject(typeId, ReadByteString()),
                var encoding => throw new FormatException($"Unknown extension object encoding {encoding}."),
            };
        }

        public UABinaryDataValue ReadDataValue()
        {
            var mask = ReadByte();
            var value = (mask & 0x01) != 0 ? ReadVariant() : null;
            var statusCode = (mask & 0x02) != 0 ? ReadStatusCode() : new UAStatusCode();
            DateTime? sourceTimestamp = (mask & 0x04) != 0 ? ReadDateTime() : null;
            if ((mask & 0x10) != 0)
                ReadUInt16();
            DateTime? serverTimestamp = (mask & 0x08) != 0 ? ReadDateTime() : null;
            if ((mask & 0x20) != 0)
                ReadUInt16();
            return new UABinaryDataValue(value, statusCode, sourceTimestamp, serverTimestamp);
        }

        /// <summary>A variant: a scalar or a one-dimensional array (multi-dimensional arrays come flattened).</summary>
        public object? ReadVariant()
        {
            var encoding = ReadByte();
            var type = (UABuiltInType)(encoding & 0x3F);
            if ((encoding & 0x80) == 0)
                return ReadValue(type);
            var length = ReadInt32();
            object? array = null;
            if (length >= 0)
            {
                if (length > Remaining)
                    throw new FormatException("A variant array is longer than the remaining data.");
                var elements = Array.CreateInstance(ElementType(type), length);
                for (var i = 0; i < length; i++)
                    elements.SetValue(ReadValue(type), i);
                array = elements;
            }
            if ((encoding & 0x40) != 0)
                ReadArray(ReadInt32);
            return array;
        }

        public void ReadDiagnosticInfo()
        {
            var mask = ReadByte();
            for (var bit = 0; bit < 4; bit++)
                if ((mask & (1 << bit)) != 0)
                    ReadInt32();
            if ((mask & 0x10) != 0)
                ReadString();
            if ((mask & 0x20) != 0)
                ReadUInt32();
            if ((mask & 0x40) != 0)
                ReadDiagnosticInfo();
        }

        /// <summary>An array: an Int32 length (-1 for null) and the elements.</summary>
        public T[]? ReadArray<T>(Func<T> readElement)
        {
            var length = ReadInt32();
            if (length < 0)
                return null;
            if (length > Remaining)
                throw new FormatException("An array is longer than the remaining data.");
            var array = new T[length];
            for (var i = 0; i < length; i++)
                array[i] = readElement();
            return array;
        }

        public object? ReadValue(UABuiltInType type) => type switch
        {
            UABuiltInType.Null => null,
            UABuiltInType.Boolean => ReadBoolean(),
            UABuiltInType.SByte => ReadSByte(),
            UABuiltInType.Byte => ReadByte(),
            UABuiltInType.Int16 => ReadInt16(),
            UABuiltInType.UInt16 => ReadUInt16(),
            UABuiltInType.Int32 => ReadInt32(),
            UABuiltInType.UInt32 => ReadUInt32(),
            UABuiltInType.Int64 => ReadInt64(),
            UABuiltInType.UInt64 => ReadUInt64(),
            UABuiltInType.Float => ReadFloat(),
            UABuiltInType.Double => ReadDouble(),
            UABuiltInType.String or UABuiltInType.XmlElement => ReadString(),
            UABuiltInType.DateTime => ReadDateTime(),
            UABuiltInType.Guid => ReadGuid(),
            UABuiltInType.ByteString => ReadByteString(),
            UABuiltInType.NodeId => ReadNodeId(),
            UABuiltInType.ExpandedNodeId => ReadExpandedNodeId(),
            UABuiltInType.StatusCode => ReadStatusCode(),
            UABuiltInType.QualifiedName => ReadQualifiedName(),
            UABuiltInType.LocalizedText => ReadLocalizedText(),
            UABuiltInType.ExtensionObject => ReadExtensionObject(),
            UABuiltInType.DataValue => ReadDataValue(),
            UABuiltInType.Variant => ReadVariant(),
            UABuiltInType.DiagnosticInfo => SkipDiagnosticInfo(),
            _ => throw new FormatException($"Unknown built-in type {(int)type}."),
        };

        /// <summary>The text of a decoded value; arrays in braces.</summary>
        public static string Format(object? value) => value switch
        {
            null => "(null)",
            byte[] bytes => Convert.ToHexString(bytes),
            string text => text,
            Array array => "{" + string.Join(", ", array.Cast<object?>().Select(Format)) + "}",
            IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };

        private object? SkipDiagnosticInfo()
        {
            ReadDiagnosticInfo();
            return null;
        }

        private UANodeId ReadNodeId(byte encoding) => (encoding & 0x3F) switch
        {
            0 => new UANodeId(0, (uint)ReadByte()),
            1 => new UANodeId(ReadByte(), (uint)ReadUInt16()),
            2 => new UANodeId(ReadUInt16(), ReadUInt32()),
            3 => new UANodeId(ReadUInt16(), (object?)ReadString() ?? ""),
            4 => new UANodeId(ReadUInt16(), ReadGuid()),
            5 => new UANodeId(ReadUInt16(), (object?)ReadByteString() ?? Array.Empty<byte>()),
            var e => throw new FormatException($"Unknown node ID encoding {e}."),
        };

        private static Type ElementType(UABuiltInType type) => type switch
        {
            UABuiltInType.Boolean => typeof(bool),
            UABuiltInType.SByte => typeof(sbyte),
            UABuiltInType.Byte => typeof(byte),
            UABuiltInType.Int16 => typeof(short),
            UABuiltInType.UInt16 => typeof(ushort),
            UABuiltInType.Int32 => typeof(int),
            UABuiltInType.UInt32 => typeof(uint),
            UABuiltInType.Int64 => typeof(long),
            UABuiltInType.UInt64 => typeof(ulong),
            UABuiltInType.Float => typeof(float),
            UABuiltInType.Double => typeof(double),
            UABuiltInType.String or UABuiltInType.XmlElement or UABuiltInType.LocalizedText => typeof(string),
            UABuiltInType.DateTime => typeof(DateTime),
            UABuiltInType.Guid => typeof(Guid),
            _ => typeof(object),
        };

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || count > Remaining)
                throw new FormatException($"The UA Binary data ends unexpectedly (at byte {Position}, {count} more needed).");
            var span = new ReadOnlySpan<byte>(_data, Position, count);
            Position += count;
            return span;
        }
    }
}
