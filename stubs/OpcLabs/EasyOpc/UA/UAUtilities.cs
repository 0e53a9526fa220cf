// Stand-in for the SDK's UAUtilities (standard name tables; typed value text "[Type]value").
using System.Globalization;
using System.Xml;
using OpcLabs.BaseLib.Identification;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.AddressSpace.Standard;

namespace OpcLabs.EasyOpc.UA;

public static class UAUtilities
{
    /// <summary>Standard node names (NodeIds.csv symbols) with their node ids (fresh UANodeId objects).</summary>
    public static INamedValues StandardNodeIdNamedValues =>
        new NamedValues(UAStandardNodeIds.All.Select(p => new KeyValuePair<string, object>(p.Name, new UANodeId(p.Id))));

    /// <summary>Standard qualified-name names with their qualified names (fresh UAQualifiedName objects).</summary>
    public static INamedValues StandardQualifiedNameNamedValues =>
        new NamedValues(UABrowseNames.All().Select(p => new KeyValuePair<string, object>(p.Name, p.Value)));

    /// <summary>Parses "[Type]value" (Type a <see cref="UABuiltInType"/> name; with <paramref name="abbreviations"/> a unique prefix of one)
    /// or "[Type[]]{v1,v2,...}" for an array; text not starting with '[' is a string. Invariant culture; throws FormatException.</summary>
    public static object ParseVariant(string text, bool ignoreCase, bool abbreviations)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!text.StartsWith('[')) return text;
        int close = text.IndexOf(']');
        if (close > 0 && text[close - 1] == '[') close = text.IndexOf(']', close + 1); // "[T[]]"
        if (close < 0) throw new FormatException($"Invalid typed value \"{text}\": the type name must be closed by ']' (e.g. [Int32]5).");
        string typeName = text[1..close].Trim(), valueText = text[(close + 1)..];
        bool isArray = typeName.EndsWith("[]");
        var type = ParseBuiltInType(isArray ? typeName[..^2] : typeName, ignoreCase, abbreviations);
        if (!isArray) return ParseScalar(type, valueText, ignoreCase, abbreviations);
        string body = valueText.Trim();
        if (body.Length < 2 || body[0] != '{' || body[^1] != '}') throw new FormatException($"Invalid typed value \"{text}\": an array is written {{v1,v2,...}}.");
        string[] items = body[1..^1].Trim() == "" ? [] : body[1..^1].Split(',');
        Array result = Array.CreateInstance(ClrType(type), items.Length);
        for (int i = 0; i < items.Length; i++) result.SetValue(ParseScalar(type, type == UABuiltInType.String ? items[i] : items[i].Trim(), ignoreCase, abbreviations), i);
        return result;
    }

    public static UABuiltInType ParseBuiltInType(string name, bool ignoreCase, bool abbreviations)
    {
        var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        string[] names = Enum.GetNames<UABuiltInType>();
        var matches = names.Where(n => string.Equals(n, name, comparison)).ToList();
        if (matches.Count == 0 && abbreviations && name != "") matches = names.Where(n => n.StartsWith(name, comparison)).ToList();
        return matches.Count switch
        {
            1 => Enum.Parse<UABuiltInType>(matches[0]),
            0 => throw new FormatException($"Unknown built-in type \"{name}\"; expected one of: {string.Join(", ", names)}."),
            _ => throw new FormatException($"Built-in type abbreviation \"{name}\" is ambiguous: {string.Join(", ", matches)}."),
        };
    }

    /// <summary>Parses the text of one value of a built-in type (no "[Type]" prefix); throws FormatException.</summary>
    internal static object ParseScalar(UABuiltInType type, string s, bool ignoreCase, bool abbreviations)
    {
        try
        {
            return type switch
            {
                UABuiltInType.String or UABuiltInType.LocalizedText => s,
                UABuiltInType.DateTime => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
                UABuiltInType.Guid => Guid.Parse(s),
                UABuiltInType.ByteString => s.Trim().StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? Convert.FromHexString(s.Trim()[2..]) : Convert.FromBase64String(s.Trim()),
                UABuiltInType.XmlElement => LoadXml(s),
                UABuiltInType.NodeId or UABuiltInType.ExpandedNodeId => UANodeId.Parse(s.Trim()),
                UABuiltInType.StatusCode => uint.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out uint n) ? new UAStatusCode(n) : new UAStatusCode { CodeBitsSymbol = s },
                UABuiltInType.QualifiedName => UAQualifiedName.Parse(s),
                UABuiltInType.Variant => ParseVariant(s, ignoreCase, abbreviations),
                >= UABuiltInType.Boolean and <= UABuiltInType.Double => Convert.ChangeType(s.Trim(), ClrType(type), CultureInfo.InvariantCulture),
                _ => throw new NotSupportedException($"values of built-in type {type} cannot be given as text"),
            };
        }
        catch (Exception e) when (e is FormatException or OverflowException or ArgumentException or XmlException or NotSupportedException)
        {
            throw new FormatException($"Invalid {type} value \"{s}\": {e.Message}", e);
        }
    }

    // CLR type of each built-in type up to LocalizedText (NodeId and ExpandedNodeId are UANodeId, LocalizedText is its text).
    private static readonly Type[] ClrTypes = [typeof(object), typeof(bool), typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int),
        typeof(uint), typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(string), typeof(DateTime), typeof(Guid), typeof(byte[]),
        typeof(XmlElement), typeof(UANodeId), typeof(UANodeId), typeof(UAStatusCode), typeof(UAQualifiedName), typeof(string)];

    /// <summary>The CLR type of values of a built-in type (object for Null and for the types after LocalizedText).</summary>
    internal static Type ClrType(UABuiltInType type) => (int)type < ClrTypes.Length ? ClrTypes[(int)type] : typeof(object);

    /// <summary>The built-in type of values of a CLR type: the first that has it (String for string, NodeId for UANodeId),
    /// Null when none has.</summary>
    internal static UABuiltInType BuiltInType(Type? clrType) => (UABuiltInType)Math.Max(0, Array.IndexOf(ClrTypes, clrType));

    private static XmlElement LoadXml(string s)
    {
        var document = new XmlDocument();
        document.LoadXml(s);
        return document.DocumentElement!;
    }
}
