// Stand-in for the SDK's UAAttributeData (an attribute value with its status code and timestamps, i.e. a data value).
using System.Collections;
using System.Globalization;

namespace OpcLabs.EasyOpc.UA;

public class UAAttributeData : ICloneable
{
    public UAAttributeData(object? value, UAStatusCode statusCode, DateTime sourceTimestamp, DateTime serverTimestamp) =>
        (Value, StatusCode, SourceTimestamp, ServerTimestamp) = (value, statusCode, sourceTimestamp, serverTimestamp);

    public object? Value { get; }
    public UAStatusCode StatusCode { get; }
    public DateTime SourceTimestamp { get; }
    public DateTime ServerTimestamp { get; }
    public bool HasGoodStatus => StatusCode.IsGood;

    public object Clone() => MemberwiseClone();

    /// <summary>E.g. "42 {Int32} @2025-01-01T10:00:00.000Z; Good".</summary>
    public override string ToString() =>
        $"{ValueText(Value)} {{{Value?.GetType().Name ?? "null"}}} @{SourceTimestamp.ToUniversalTime():yyyy-MM-ddTHH:mm:ss.fffZ}; {StatusCode}";

    /// <summary>A value as text: arrays (but byte strings) in braces, invariant culture.</summary>
    internal static string ValueText(object? value) => value switch
    {
        null => "(null)",
        byte[] bytes => BitConverter.ToString(bytes),
        string text => text,
        IEnumerable sequence => "{" + string.Join(", ", sequence.Cast<object?>().Select(ValueText)) + "}",
        DateTime time => time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };
}
