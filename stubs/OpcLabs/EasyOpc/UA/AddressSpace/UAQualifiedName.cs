// Stand-in for the SDK's UAQualifiedName (OPC UA qualified names "[<nsIndex>:]name", standard names).
using System.Globalization;
using OpcLabs.EasyOpc.UA.AddressSpace.Standard;

namespace OpcLabs.EasyOpc.UA.AddressSpace;

/// <summary>An OPC UA qualified name: namespace index and name. Text "[&lt;nsIndex&gt;:]name"; index 0 is written without prefix.</summary>
public class UAQualifiedName : ICloneable, IComparable, IEquatable<UAQualifiedName>
{
    public UAQualifiedName() { }
    public UAQualifiedName(string name) : this(0, name) { }
    public UAQualifiedName(int namespaceIndex, string name)
    {
        if (namespaceIndex is < 0 or > ushort.MaxValue) throw new ArgumentOutOfRangeException(nameof(namespaceIndex), namespaceIndex, "A namespace index must be in the range 0 to 65535.");
        (NamespaceIndex, Name) = (namespaceIndex, name ?? throw new ArgumentNullException(nameof(name)));
    }
    public UAQualifiedName(UAQualifiedName other) : this(other.NamespaceIndex, other.Name) { }

    public int NamespaceIndex { get; private set; }
    public string Name { get; private set; } = "";
    public bool IsNull => NamespaceIndex == 0 && Name == "";

    /// <summary>The standard name (e.g. "DefaultBinary" for "Default Binary"), or "". Setting an unknown name throws ArgumentException.</summary>
    public string StandardName
    {
        get => NamespaceIndex != 0 || Name == "" ? "" : UABrowseNames.All().FirstOrDefault(p => p.Value.Name == Name).Name ?? "";
        set
        {
            string key = (value ?? throw new ArgumentNullException(nameof(value))).Trim();
            var all = UABrowseNames.All().ToList();
            var match = all.FirstOrDefault(p => p.Name == key).Value ?? all.FirstOrDefault(p => string.Equals(p.Name, key, StringComparison.OrdinalIgnoreCase)).Value;
            if (match is null && key != "") throw new ArgumentException($"'{value}' is not a standard OPC UA qualified name (e.g. DefaultBinary, InputArguments).", nameof(value));
            (NamespaceIndex, Name) = (0, match?.Name ?? "");
        }
    }

    /// <summary>Parses "[&lt;nsIndex&gt;:]name"; text without a leading "&lt;digits&gt;:" is a name in namespace 0.</summary>
    public static UAQualifiedName Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!HasIndexPrefix(text, out int colon)) return new UAQualifiedName(0, text);
        return ushort.TryParse(text.AsSpan(0, colon), NumberStyles.None, CultureInfo.InvariantCulture, out ushort ns)
            ? new UAQualifiedName(ns, text[(colon + 1)..])
            : throw new FormatException($"Invalid qualified name text \"{text}\": the namespace index must be a number from 0 to 65535.");
    }

    // A namespace-0 name that itself starts with "<digits>:" is written "0:<name>" so that Parse gives it back.
    public string Format() => NamespaceIndex == 0 && !HasIndexPrefix(Name, out _) ? Name : $"{NamespaceIndex}:{Name}";
    public override string ToString() => Format();
    public object Clone() => new UAQualifiedName(this);
    public bool Equals(UAQualifiedName? other) => other is not null && other.NamespaceIndex == NamespaceIndex && other.Name == Name;
    public override bool Equals(object? obj) => Equals(obj as UAQualifiedName);
    public override int GetHashCode() => HashCode.Combine(NamespaceIndex, Name);

    public int CompareTo(object? obj) => obj switch
    {
        null => 1,
        UAQualifiedName o => NamespaceIndex != o.NamespaceIndex ? NamespaceIndex.CompareTo(o.NamespaceIndex) : string.CompareOrdinal(Name, o.Name),
        _ => throw new ArgumentException($"Cannot compare a UAQualifiedName with {obj.GetType().Name}.", nameof(obj)),
    };

    private static bool HasIndexPrefix(string text, out int colon) =>
        (colon = text.IndexOf(':')) > 0 && text.AsSpan(0, colon).IndexOfAnyExceptInRange('0', '9') < 0;
}
