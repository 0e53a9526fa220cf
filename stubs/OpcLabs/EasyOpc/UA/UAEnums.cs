// Stand-in for the SDK's OPC UA enumerations (attribute ids and built-in types of Part 6, message security modes).
namespace OpcLabs.EasyOpc.UA;

/// <summary>OPC UA attribute ids (Part 6, A.1); Null = 0 means no attribute.</summary>
public enum UAAttributeId
{
    Null = 0, NodeId = 1, NodeClass = 2, BrowseName = 3, DisplayName = 4, Description = 5, WriteMask = 6, UserWriteMask = 7,
    IsAbstract = 8, Symmetric = 9, InverseName = 10, ContainsNoLoops = 11, EventNotifier = 12, Value = 13, DataType = 14,
    ValueRank = 15, ArrayDimensions = 16, AccessLevel = 17, UserAccessLevel = 18, MinimumSamplingInterval = 19, Historizing = 20,
    Executable = 21, UserExecutable = 22, DataTypeDefinition = 23, RolePermissions = 24, UserRolePermissions = 25,
    AccessRestrictions = 26, AccessLevelEx = 27,
}

/// <summary>OPC UA built-in types (Part 6, 5.1.2).</summary>
public enum UABuiltInType
{
    Null = 0, Boolean = 1, SByte = 2, Byte = 3, Int16 = 4, UInt16 = 5, Int32 = 6, UInt32 = 7, Int64 = 8, UInt64 = 9, Float = 10,
    Double = 11, String = 12, DateTime = 13, Guid = 14, ByteString = 15, XmlElement = 16, NodeId = 17, ExpandedNodeId = 18,
    StatusCode = 19, QualifiedName = 20, LocalizedText = 21, ExtensionObject = 22, DataValue = 23, Variant = 24, DiagnosticInfo = 25,
}

/// <summary>A set of OPC UA message security modes (Part 4 MessageSecurityMode None/Sign/SignAndEncrypt as flags).</summary>
[Flags]
public enum UAMessageSecurityModes { None = 0, SecurityNone = 1, SecuritySign = 2, SecuritySignAndEncrypt = 4 }
