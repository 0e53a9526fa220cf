// Stand-in for the SDK's UANodeDescriptor (which node of the server an operation addresses).
using OpcLabs.EasyOpc.UA.AddressSpace;

namespace OpcLabs.EasyOpc.UA;

/// <summary>Describes an OPC UA node by its node id; NodeId is never null (the null node id when none is given).</summary>
public class UANodeDescriptor : ICloneable
{
    public UANodeDescriptor() { }
    /// <summary>Parses node id text (e.g. "i=2255", "nsu=http://test.org/UA/Data/;i=10221"); throws FormatException on bad text.</summary>
    public UANodeDescriptor(string nodeIdText) => _nodeId = UANodeId.Parse(nodeIdText);
    public UANodeDescriptor(UANodeId nodeId) => NodeId = nodeId;
    public UANodeDescriptor(UANodeDescriptor other) => _nodeId = new UANodeId(other.NodeId);

    public static UANodeDescriptor Null => new();

    public UANodeId NodeId
    {
        get => _nodeId;
        set => _nodeId = value ?? throw new ArgumentNullException(nameof(value));
    }

    public bool IsNull => _nodeId.IsNull;

    public static implicit operator UANodeDescriptor(UANodeId nodeId) => new(nodeId);

    public object Clone() => new UANodeDescriptor(this);
    public override bool Equals(object? obj) => obj is UANodeDescriptor o && o._nodeId.Equals(_nodeId);
    public override int GetHashCode() => _nodeId.GetHashCode();
    public override string ToString() => _nodeId.Format();

    private UANodeId _nodeId = new();
}
