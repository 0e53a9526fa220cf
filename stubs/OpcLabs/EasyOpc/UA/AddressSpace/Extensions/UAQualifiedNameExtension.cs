// Stand-in for the SDK's OpcLabs.EasyOpc.UA.AddressSpace.Extensions namespace (imported by the qualified-name commands).
namespace OpcLabs.EasyOpc.UA.AddressSpace.Extensions;

public static class UAQualifiedNameExtension
{
    /// <summary>True when the qualified name is one of the standard names (see UABrowseNames).</summary>
    public static bool IsStandard(this UAQualifiedName qualifiedName) => qualifiedName.StandardName != "";
}
