// Stand-in for the SDK's UANodeId (OPC UA node ids, Part 6 text form, standard names from NodeIds.csv).
using System.Globalization;
using OpcLabs.EasyOpc.UA.AddressSpace.Standard;

namespace OpcLabs.EasyOpc.UA.AddressSpace;

public enum UAIdType { Numeric, String, Guid, Opaque }

/// <summary>
/// An OPC UA node id. Text: [ns=&lt;index&gt;;|nsu=&lt;uri&gt;;](i=&lt;uint&gt;|s=&lt;string&gt;|g=&lt;guid&gt;|b=&lt;base64&gt;).
/// The standard URI is kept as namespace index 0; any other URI is kept as URI (NamespaceIndex is then 0, HasNamespaceUri true).
/// </summary>
public class UANodeId : ICloneable, IComparable, IEquatable<UANodeId>
{
    public const string StandardNamespaceUriString = "http://opcfoundation.org/UA/";

    public UANodeId() { }
    public UANodeId(string expandedText) => CopyFrom(Parse(expandedText));
    public UANodeId(uint numericIdentifier) => _id = numericIdentifier;
    public UANodeId(int namespaceIndex, object identifier) : this(null, namespaceIndex, identifier) { }
    public UANodeId(string namespaceUriString, object identifier) : this(namespaceUriString, 0, identifier) { }
    public UANodeId(UANodeId other) => CopyFrom(other);

    private UANodeId(string? uri, int index, object identifier)
    {
        if (index is < 0 or > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(index), index, "A namespace index must be in the range 0 to 65535.");
        SetNamespace(uri, index);
        _id = identifier switch
        {
            string or Guid => identifier,
            byte[] bytes => bytes.ToArray(),
            sbyte or byte or short or ushort or int or uint or long or ulong => checked(Convert.ToUInt32(identifier)),
            _ => throw new ArgumentException($"A node id identifier must be a number, string, Guid or byte array, not {identifier?.GetType().Name ?? "null"}.", nameof(identifier)),
        };
    }

    public static UANodeId Null => new();

    public int NamespaceIndex { get; private set; }
    /// <summary>The namespace URI if known: the one given, or the standard URI for namespace 0; otherwise "".</summary>
    public string NamespaceUriString => _uri != "" ? _uri : NamespaceIndex == 0 ? StandardNamespaceUriString : "";
    public bool HasNamespaceUri => _uri != "";
    public bool IsStandardNamespace => _uri == "" && NamespaceIndex == 0;

    public UAIdType IdType => _id switch { string => UAIdType.String, Guid => UAIdType.Guid, byte[] => UAIdType.Opaque, _ => UAIdType.Numeric };
    public object Identifier => _id is byte[] b ? b.ToArray() : _id;
    public uint NumericIdentifier => _id is uint n ? n : 0;
    public string StringIdentifier => _id as string ?? "";
    public Guid GuidIdentifier => _id is Guid g ? g : Guid.Empty;
    public byte[] ByteStringIdentifier => _id is byte[] b ? b.ToArray() : [];

    public bool IsNull => IsStandardNamespace && _id switch { uint n => n == 0, string s => s == "", Guid g => g == Guid.Empty, byte[] b => b.Length == 0, _ => true };

    /// <summary>The NodeIds.csv name of a standard node (e.g. "Server_NamespaceArray"), or "". Setting an unknown name throws ArgumentException.</summary>
    public string StandardName
    {
        get => IsStandardNamespace && _id is uint n ? UAStandardNodeIds.NameOf(n) ?? "" : "";
        set => CopyFrom(string.IsNullOrWhiteSpace(value ?? throw new ArgumentNullException(nameof(value))) ? new UANodeId() : new UANodeId(UAStandardNodeIds.IdOf(value)));
    }

    public static UANodeId Parse(string text) => Parse(text, "");

    /// <summary>Parses node id text; without ns=/nsu= prefix the id is in <paramref name="defaultNamespaceUriString"/> (or namespace 0). Throws FormatException.</summary>
    public static UANodeId Parse(string text, string defaultNamespaceUriString)
    {
        ArgumentNullException.ThrowIfNull(text);
        var result = new UANodeId();
        if (text.Length == 0) return result;
        string rest = text, uri = defaultNamespaceUriString ?? "";
        int index = 0;
        bool isUri = rest.StartsWith("nsu=", StringComparison.Ordinal);
        if (isUri || rest.StartsWith("ns=", StringComparison.Ordinal))
        {
            int semi = rest.IndexOf(';');
            if (semi < 0) throw Error(text, "the namespace must end with ';'");
            string ns = rest[(isUri ? 4 : 3)..semi];
            rest = rest[(semi + 1)..];
            if (isUri) uri = ns.Replace("%3B", ";", StringComparison.OrdinalIgnoreCase).Replace("%25", "%");
            else if (ushort.TryParse(ns, NumberStyles.None, CultureInfo.InvariantCulture, out ushort i)) { index = i; uri = ""; }
            else throw Error(text, "the namespace index must be a number from 0 to 65535");
            if (isUri && uri == "") throw Error(text, "the namespace URI is empty");
        }
        if (rest.Length < 2 || rest[1] != '=') throw Error(text, "expected i=, s=, g= or b= (after an optional ns=<index>; or nsu=<uri>;)");
        string v = rest[2..];
        result._id = rest[0] switch
        {
            'i' => uint.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out uint n) ? n : throw Error(text, "i= must be followed by an unsigned 32-bit number"),
            's' => v,
            'g' => Guid.TryParse(v, out Guid g) ? g : throw Error(text, "g= must be followed by a GUID"),
            'b' => Base64(v) ?? throw Error(text, "b= must be followed by Base64 text"),
            _ => throw Error(text, $"unknown identifier type '{rest[0]}=' (expected i=, s=, g= or b=)"),
        };
        result.SetNamespace(uri, index);
        return result;
    }

    /// <summary>Text form: "" for the null id; "i=2253" in namespace 0; "ns=2;s=X" by index; "nsu=&lt;uri&gt;;i=1" for a known non-standard URI.</summary>
    public string Format()
    {
        if (IsNull) return "";
        string prefix = _uri != "" ? $"nsu={_uri.Replace("%", "%25").Replace(";", "%3B")};" : NamespaceIndex != 0 ? $"ns={NamespaceIndex};" : "";
        return prefix + _id switch { string s => "s=" + s, Guid g => "g=" + g.ToString("D"), byte[] b => "b=" + Convert.ToBase64String(b), _ => "i=" + _id };
    }

    public override string ToString() => Format();
    public object Clone() => new UANodeId(this);
    public bool Equals(UANodeId? other) => other is not null && CompareTo(other) == 0;
    public override bool Equals(object? obj) => Equals(obj as UANodeId);
    public override int GetHashCode() => HashCode.Combine(_uri, NamespaceIndex, _id is byte[] b ? Convert.ToBase64String(b) : _id);

    /// <summary>Orders by namespace (indexes before URIs), identifier type (numeric, string, GUID, opaque), identifier.</summary>
    public int CompareTo(object? obj)
    {
        if (obj is null) return 1;
        if (obj is not UANodeId o) throw new ArgumentException($"Cannot compare a UANodeId with {obj.GetType().Name}.", nameof(obj));
        int c = (_uri != "").CompareTo(o._uri != "");
        if (c == 0) c = string.CompareOrdinal(_uri, o._uri);
        if (c == 0) c = NamespaceIndex.CompareTo(o.NamespaceIndex);
        if (c == 0) c = IdType.CompareTo(o.IdType);
        return c != 0 ? c : (_id, o._id) switch
        {
            (uint a, uint b) => a.CompareTo(b),
            (string a, string b) => string.CompareOrdinal(a, b),
            (Guid a, Guid b) => a.CompareTo(b),
            (byte[] a, byte[] b) => a.AsSpan().SequenceCompareTo(b),
            _ => 0,
        };
    }

    private void SetNamespace(string? uri, int index) =>
        (_uri, NamespaceIndex) = string.IsNullOrEmpty(uri) ? ("", index) : uri == StandardNamespaceUriString ? ("", 0) : (uri, 0);

    private void CopyFrom(UANodeId o) => (_uri, NamespaceIndex, _id) = (o._uri, o.NamespaceIndex, o._id is byte[] b ? b.ToArray() : o._id);

    private static byte[]? Base64(string s) { try { return Convert.FromBase64String(s); } catch (FormatException) { return null; } }
    private static FormatException Error(string text, string reason) => new($"Invalid node ID text \"{text}\": {reason}.");

    private string _uri = "";
    private object _id = 0u;
}
