// Stand-in for the SDK's UANodeIdCollection (a list of node ids, e.g. reference type ids to browse).
using System.Collections.ObjectModel;

namespace OpcLabs.EasyOpc.UA.AddressSpace;

public class UANodeIdCollection : Collection<UANodeId>, ICloneable
{
    public UANodeIdCollection() { }
    public UANodeIdCollection(IEnumerable<UANodeId> nodeIds) : base(nodeIds.ToList()) { }
    public object Clone() => new UANodeIdCollection(this.Select(id => new UANodeId(id)));
    public override string ToString() => string.Join(", ", this.Select(id => id.Format()));
}
