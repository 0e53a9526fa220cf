// Stand-in for the SDK's UANodeClass (OPC UA node classes, Part 3, as the flags of a node class mask).
namespace OpcLabs.EasyOpc.UA.AddressSpace;

[Flags]
public enum UANodeClass
{
    Unspecified = 0, Object = 1, Variable = 2, Method = 4, ObjectType = 8, VariableType = 16, ReferenceType = 32, DataType = 64,
    View = 128, All = 255,
}
