// Stand-in for the SDK's OPC UA encoding: variants and data values as JSON for the engine's transport (see UATransport.cs).
using System.Collections;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml;
using OpcLabs.EasyOpc.UA.AddressSpace;

namespace OpcLabs.EasyOpc.UA.Engine
{
    internal static class UAVariantCodec
    {
        /// <summary>The built-in type of a .NET type (of an array: of its elements), Null when it has none.</summary>
        public static UABuiltInType BuiltInTypeOf(Type? type)
        {
            if (type is { IsArray: true } && type != typeof(byte[]))
                type = type.GetElementType();
            return UAUtilities.BuiltInType(type);
        }

        /// <summary>The DataType attribute for values of a .NET type: the built-in type's node id, else BaseDataType (i=24).</summary>
        public static UANodeId DataTypeIdOf(Type? type) => new(BuiltInTypeOf(type) is var t && t != UABuiltInType.Null ? (uint)t : 24u);

        public static JsonNode? Encode(object? value)
        {
            if (value is null)
                return null;
            if (value is Enum)
                value = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            var type = BuiltInTypeOf(value.GetType());
            // A multidimensional array is flattened to its elements in this stub, so its
            // dimensions are lost on decoding. An OPC UA variant carries the array dimensions as
            // well.
            if (value is IEnumerable sequence and not string and not byte[])
                return new JsonObject
                {
                    ["t"] = (type == UABuiltInType.Null ? UABuiltInType.String : type) + "[]",
                    ["v"] = new JsonArray(sequence.Cast<object?>().Select(e => (JsonNode?)(e is null ? null : Text(e))).ToArray()),
                };
            return new JsonObject { ["t"] = (type == UABuiltInType.Null ? UABuiltInType.String : type).ToString(), ["v"] = Text(value) };
        }

        public static object? Decode(JsonNode? node)
        {
            if (node is not JsonObject variant)
                return null;
            var typeName = (string)variant["t"]!;
            var isArray = typeName.EndsWith("[]", StringComparison.Ordinal);
            var type = UAUtilities.ParseBuiltInType(isArray ? typeName[..^2] : typeName, false, false);
            if (!isArray)
                return Parse(type, (string)variant["v"]!);
            var items = variant["v"]!.AsArray();
            var array = Array.CreateInstance(UAUtilities.ClrType(type), items.Count);
            for (var i = 0; i < items.Count; i++)
                array.SetValue(items[i] is null ? null : Parse(type, (string)items[i]!), i);
            return array;
        }

        public static JsonObject EncodeData(UAAttributeData data) => new()
        {
            ["value"] = Encode(data.Value),
            ["status"] = data.StatusCode.InternalValue,
            ["source"] = data.SourceTimestamp.ToString("O", CultureInfo.InvariantCulture),
            ["server"] = data.ServerTimestamp.ToString("O", CultureInfo.InvariantCulture),
        };

        public static UAAttributeData DecodeData(JsonNode node) => new(Decode(node["value"]), new UAStatusCode((uint)node["status"]!),
            Time((string)node["source"]!), Time((string)node["server"]!));

        private static DateTime Time(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

        private static string Text(object value) => value switch
        {
            DateTime time => time.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            byte[] bytes => Convert.ToBase64String(bytes),
            UANodeId nodeId => nodeId.Format(),
            UAQualifiedName name => name.Format(),
            UAStatusCode statusCode => statusCode.InternalValue.ToString(CultureInfo.InvariantCulture),
            XmlElement element => element.OuterXml,
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };

        private static object Parse(UABuiltInType type, string text) => UAUtilities.ParseScalar(type, text, false, false);
    }
}
