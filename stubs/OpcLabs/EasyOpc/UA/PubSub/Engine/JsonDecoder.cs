// Stand-in for the SDK's JSON message mapping (OPC UA Part 14, 7.2.5): decoding of network and dataset messages.
using System.Globalization;
using System.Text.Json;
using OpcLabs.EasyOpc.UA.PubSub.OperationModel;

namespace OpcLabs.EasyOpc.UA.PubSub.Engine
{
    internal static class JsonDecoder
    {
        /// <summary>
        /// Decodes a JSON network message ("Messages" with a network header), a single dataset message or an array of
        /// dataset messages. Text that is not such a message throws FormatException.
        /// </summary>
        public static UANetworkMessage Decode(byte[] data, Func<ushort?, IReadOnlyList<UAResolvedField>?> fieldsOf)
        {
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(data);
            }
            catch (JsonException exception)
            {
                throw new FormatException("The message is not valid JSON: " + exception.Message, exception);
            }
            using (document)
            {
                var root = document.RootElement;
                var message = new UANetworkMessage { Encoding = "JSON" };
                JsonElement messages;
                if (root.ValueKind == JsonValueKind.Array || root.ValueKind == JsonValueKind.Object && root.TryGetProperty("Payload", out _))
                    messages = root;
                else if (root.ValueKind == JsonValueKind.Object && (root.TryGetProperty("MessageType", out _) || root.TryGetProperty("Messages", out _)))
                {
                    message.MessageType = Text(root, "MessageType") ?? "ua-data";
                    message.PublisherId = Text(root, "PublisherId");
                    message.DataSetClassId = Guid.TryParse(Text(root, "DataSetClassId"), out var classId) ? classId : null;
                    if (message.MessageType != "ua-data")
                        return message;
                    if (!root.TryGetProperty("Messages", out messages))
                        throw new FormatException("The JSON network message has no \"Messages\".");
                }
                else
                    throw new FormatException("The JSON message is neither an OPC UA network message nor a dataset message.");
                foreach (var element in messages.ValueKind == JsonValueKind.Array ? messages.EnumerateArray().ToList() : new() { messages })
                    message.DataSetMessages.Add(DecodeDataSetMessage(element, message, fieldsOf));
                return message;
            }
        }

        private static UADataSetMessage DecodeDataSetMessage(JsonElement element, UANetworkMessage network,
            Func<ushort?, IReadOnlyList<UAResolvedField>?> fieldsOf)
        {
            var message = new UADataSetMessage();
            try
            {
                if (element.ValueKind != JsonValueKind.Object)
                    throw new FormatException("A dataset message is not a JSON object.");
                if (element.TryGetProperty("DataSetWriterId", out var writerId))
                    message.DataSetWriterId = writerId.GetUInt16();
                // Without a network header, the publisher ID comes with the dataset message.
                network.PublisherId ??= Text(element, "PublisherId");
                if (element.TryGetProperty("SequenceNumber", out var sequenceNumber))
                    message.SequenceNumber = sequenceNumber.GetUInt32();
                if (element.TryGetProperty("Timestamp", out var timestamp))
                    message.Timestamp = timestamp.GetDateTime().ToUniversalTime();
                if (element.TryGetProperty("Status", out var status))
                    message.Status = StatusCode(status);
                message.MessageType = Text(element, "MessageType") switch
                {
                    null or "ua-keyframe" => "KeyFrame",
                    "ua-deltaframe" => "DeltaFrame",
                    "ua-event" => "Event",
                    "ua-keepalive" => "KeepAlive",
                    var other => other,
                };
                if (message.MessageType == "KeepAlive")
                    return message;
                if (!element.TryGetProperty("Payload", out var payload) || payload.ValueKind != JsonValueKind.Object)
                    throw new FormatException("The dataset message has no \"Payload\" object.");
                var byName = new UAFieldDataDictionary<string>();
                foreach (var property in payload.EnumerateObject())
                    byName[property.Name] = FieldData(property.Value);
                UAFieldDataDictionary<Guid>? byId = null;
                if (fieldsOf(message.DataSetWriterId) is { } fields)
                {
                    byId = new UAFieldDataDictionary<Guid>();
                    foreach (var field in fields)
                        if (byName.TryGetValue(field.Name, out var fieldData))
                            byId[field.DataSetFieldId] = fieldData;
                }
                message.Data = new UADataSetData(byName, byId);
            }
            catch (Exception exception) when (exception is FormatException or InvalidOperationException or InvalidCastException or OverflowException)
            {
                message.Exception = new FormatException("The JSON dataset message cannot be decoded: " + exception.Message, exception);
            }
            return message;
        }

        /// <summary>A field: a DataValue (an object with "Value" and no "UaType"), or a variant.</summary>
        private static UADataSetFieldData FieldData(JsonElement element)
        {
            if (element.ValueKind != JsonValueKind.Object || element.TryGetProperty("UaType", out _) ||
                !element.TryGetProperty("Value", out var value))
                return new UADataSetFieldData(Value(element));
            return new UADataSetFieldData(Value(value),
                element.TryGetProperty("StatusCode", out var status) ? StatusCode(status) : null,
                element.TryGetProperty("SourceTimestamp", out var timestamp) ? timestamp.GetDateTime().ToUniversalTime() : null);
        }

        /// <summary>A variant: reversible ({"UaType":n,"Value":v} or {"Type":n,"Body":v}) or plain JSON.</summary>
        private static object? Value(JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Object &&
                (element.TryGetProperty("UaType", out var type) && element.TryGetProperty("Value", out var body) ||
                 element.TryGetProperty("Type", out type) && element.TryGetProperty("Body", out body)))
                return Typed((UABuiltInType)type.GetInt32(), body);
            return element.ValueKind switch
            {
                JsonValueKind.Null => null,
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Number => element.TryGetInt64(out var integer) ? integer : element.GetDouble(),
                JsonValueKind.Array => element.EnumerateArray().Select(Value).ToArray(),
                _ => element.GetRawText(),
            };
        }

        private static object? Typed(UABuiltInType type, JsonElement body)
        {
            if (body.ValueKind == JsonValueKind.Array)
                return body.EnumerateArray().Select(item => Typed(type, item)).ToArray();
            var target = type is >= UABuiltInType.Boolean and <= UABuiltInType.Double ? UAUtilities.ClrType(type) : null;
            return type switch
            {
                _ when target is not null && body.ValueKind != JsonValueKind.Null =>
                    Convert.ChangeType(Value(body), target, CultureInfo.InvariantCulture),
                UABuiltInType.DateTime => body.GetDateTime().ToUniversalTime(),
                UABuiltInType.Guid => body.GetGuid(),
                UABuiltInType.ByteString => body.GetBytesFromBase64(),
                UABuiltInType.StatusCode => StatusCode(body),
                _ => Value(body),
            };
        }

        /// <summary>A status code: a number, or an object with "Code" (absent: Good).</summary>
        private static UAStatusCode StatusCode(JsonElement element) => new(
            element.ValueKind == JsonValueKind.Object
                ? element.TryGetProperty("Code", out var code) ? code.GetUInt32() : 0
                : element.GetUInt32());

        private static string? Text(JsonElement element, string name) =>
            element.TryGetProperty(name, out var value)
                ? value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText()
                : null;
    }
}
