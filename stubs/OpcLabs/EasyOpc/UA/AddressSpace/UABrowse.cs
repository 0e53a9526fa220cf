// Stand-in for the SDK's OPC UA browsing types (browse parameters, node elements, tree positions).
using System.Collections.ObjectModel;
using OpcLabs.EasyOpc.UA.AddressSpace.Standard;

namespace OpcLabs.EasyOpc.UA.AddressSpace;

[Flags]
public enum UABrowseDirections { None = 0, Forward = 1, Inverse = 2, Both = 3 }

/// <summary>What references of a node a browse follows.</summary>
public class UABrowseParameters : ICloneable, IEquatable<UABrowseParameters>
{
    /// <summary>Forward references of every type (to the node's children).</summary>
    public static UABrowseParameters AllForwardReferences => new() { BrowseDirections = UABrowseDirections.Forward };

    /// <summary>References of every type in both directions (also to the node's parent).</summary>
    public static UABrowseParameters AllReferences => new() { BrowseDirections = UABrowseDirections.Both };

    /// <summary>References (i=31) and, with IncludeSubtypes, every reference type.</summary>
    public static UANodeIdCollection DefaultReferenceTypeIds => new([UAReferenceTypeIds.References]);

    public UABrowseDirections BrowseDirections { get; set; } = UABrowseDirections.Forward;
    public bool IncludeSubtypes { get; set; } = true;
    public UANodeClass NodeClasses { get; set; } = UANodeClass.All;
    public UANodeIdCollection ReferenceTypeIds { get; set; } = DefaultReferenceTypeIds;

    /// <summary>The name of the standard parameters these equal, or ""; setting copies the named standard parameters.</summary>
    public string StandardName
    {
        get => Standards.FirstOrDefault(s => s.Value.Equals(this)).Key ?? "";
        set
        {
            var standard = Standards.FirstOrDefault(s => string.Equals(s.Key, value?.Trim(), StringComparison.OrdinalIgnoreCase)).Value
                ?? throw new ArgumentException($"'{value}' is not a standard browse parameters name ({string.Join(", ", Standards.Keys)}).");
            (BrowseDirections, IncludeSubtypes, NodeClasses, ReferenceTypeIds) =
                (standard.BrowseDirections, standard.IncludeSubtypes, standard.NodeClasses, standard.ReferenceTypeIds);
        }
    }

    private static Dictionary<string, UABrowseParameters> Standards => new()
        { [nameof(AllForwardReferences)] = AllForwardReferences, [nameof(AllReferences)] = AllReferences };

    public object Clone() => new UABrowseParameters
    {
        BrowseDirections = BrowseDirections, IncludeSubtypes = IncludeSubtypes, NodeClasses = NodeClasses,
        ReferenceTypeIds = (UANodeIdCollection)ReferenceTypeIds.Clone(),
    };

    public bool Equals(UABrowseParameters? other) => other is not null && other.BrowseDirections == BrowseDirections &&
        other.IncludeSubtypes == IncludeSubtypes && other.NodeClasses == NodeClasses && other.ReferenceTypeIds.SequenceEqual(ReferenceTypeIds);
    public override bool Equals(object? obj) => Equals(obj as UABrowseParameters);
    public override int GetHashCode() => HashCode.Combine(BrowseDirections, IncludeSubtypes, NodeClasses, ReferenceTypeIds.Count);
    public override string ToString() => StandardName is { Length: > 0 } name ? name
        : $"{BrowseDirections}, {ReferenceTypeIds}{(IncludeSubtypes ? " and subtypes" : "")}, {NodeClasses}";
}

/// <summary>A reference found by browsing, with the node it leads to.</summary>
public class UANodeElement
{
    public UANodeId NodeId { get; init; } = new();
    public UAQualifiedName BrowseName { get; init; } = new();
    public string DisplayName { get; init; } = "";
    public UANodeClass NodeClass { get; init; }
    public UANodeId ReferenceTypeId { get; init; } = new();
    public bool IsForward { get; init; } = true;
    public UANodeId TypeDefinition { get; init; } = new();

    /// <summary>E.g. "Data -> ns=1;s=Data (Object)"; an inverse reference is shown with "&lt;-".</summary>
    public override string ToString() => $"{DisplayName} {(IsForward ? "->" : "<-")} {NodeId} ({NodeClass})";
}

public class UANodeElementCollection : Collection<UANodeElement>
{
    public UANodeElementCollection() { }
    public UANodeElementCollection(IEnumerable<UANodeElement> elements) : base(elements.ToList()) { }
}

/// <summary>A node in a browsed tree: its element and the position of its parent.</summary>
public class UANodeTreePosition(UANodeTreePosition? parent, UANodeElement nodeElement)
{
    public UANodeTreePosition? Parent { get; } = parent;
    public UANodeElement NodeElement { get; } = nodeElement;

    public override string ToString() => NodeElement.ToString();
}
