// Stand-in for the SDK's OpcLabs.EasyOpc.UA.AddressSpace.Extensions namespace (imported by the qualified-name commands).
namespace OpcLabs.EasyOpc.UA.AddressSpace.Extensions { internal static class NamespaceMarker { } }
