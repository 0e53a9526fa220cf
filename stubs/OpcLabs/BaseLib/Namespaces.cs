// Stand-in for SDK namespaces that the program imports but uses nothing from (or whose types other stand-ins add).
// A namespace is only visible to another assembly through a type in it, hence one internal marker type each.
namespace OpcLabs.BaseLib.Collections { internal static class NamespaceMarker { } }
namespace OpcLabs.BaseLib.Collections.Generic { internal static class NamespaceMarker { } }
namespace OpcLabs.BaseLib.Extensibility { internal static class NamespaceMarker { } }
namespace OpcLabs.BaseLib.Extensions.FileProviders.Internal { internal static class NamespaceMarker { } }
namespace OpcLabs.BaseLib.IO { internal static class NamespaceMarker { } }
namespace OpcLabs.BaseLib.RuntimeInstrumentation { internal static class NamespaceMarker { } }
namespace OpcLabs.BaseLib.Threading { internal static class NamespaceMarker { } }
namespace OpcLabs.BaseLib.Security.Cryptography.PkiCertificates { internal static class NamespaceMarker { } }
namespace OpcLabs.BaseLib.Security.KeyManagement { internal static class NamespaceMarker { } }
namespace OpcLabs.BaseLib.Security.KeyManagement.Configuration { internal static class NamespaceMarker { } }
