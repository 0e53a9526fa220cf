// Stand-in for the SDK's OPC UA discovery (queries to an LDS, a server's endpoints or a GDS, and the elements they find).
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;

namespace OpcLabs.EasyOpc.UA.Discovery;

public abstract class UADiscoveryQuery : ICloneable
{
    public virtual object Clone() => MemberwiseClone();
}

/// <summary>The applications registered with the LDS (FindServers) on a host, at opc.tcp://host:4840.</summary>
public class UALocalApplicationDiscoveryQuery : UADiscoveryQuery
{
    public string DiscoveryHost { get; set; } = "localhost";
}

/// <summary>The servers that the LDS-ME on a host knows (FindServersOnNetwork), at opc.tcp://host:4840.</summary>
public class UANetworkServerDiscoveryQuery : UADiscoveryQuery
{
    public string DiscoveryHost { get; set; } = "localhost";
}

/// <summary>The endpoints of the server at a discovery URL (GetEndpoints).</summary>
public class UALocalEndpointDiscoveryQuery : UADiscoveryQuery
{
    public string DiscoveryUriString { get; set; } = "";
}

/// <summary>The applications registered with a GDS (QueryApplications).</summary>
public class UAGlobalApplicationDiscoveryQuery : UADiscoveryQuery
{
    public UAEndpointDescriptor GdsEndpointDescriptor { get; set; } = new();

    public override object Clone() => new UAGlobalApplicationDiscoveryQuery { GdsEndpointDescriptor = new UAEndpointDescriptor(GdsEndpointDescriptor) };
}

/// <summary>An application, endpoint or network server that a discovery found.</summary>
public class UADiscoveryElement
{
    public string ApplicationName { get; init; } = "";
    public string ApplicationUriString { get; init; } = "";
    public string ProductUriString { get; init; } = "";
    public string ApplicationType { get; init; } = "";
    public string[] DiscoveryUriStrings { get; init; } = [];
    /// <summary>For an endpoint: its URL, message security mode and security policy.</summary>
    public string EndpointUrlString { get; init; } = "";
    public UAMessageSecurityModes MessageSecurityMode { get; init; }
    public string SecurityPolicyUriString { get; init; } = "";
    /// <summary>For a network server: the capabilities it announces.</summary>
    public string[] ServerCapabilities { get; init; } = [];

    public override string ToString() => EndpointUrlString != ""
        ? $"{EndpointUrlString} {MessageSecurityMode} {SecurityPolicyUriString} ({ApplicationName})"
        : string.Join(" ", new[] { ApplicationName, ApplicationUriString == "" ? "" : $"[{ApplicationUriString}]", ApplicationType,
              "at " + string.Join(", ", DiscoveryUriStrings), ServerCapabilities.Length == 0 ? "" : $"({string.Join(",", ServerCapabilities)})" }
              .Where(part => part != ""));

    /// <summary>From an application, endpoint or network server of the engine's discovery answers (UAServerServices.cs).</summary>
    internal static UADiscoveryElement FromJson(JsonObject json)
    {
        var application = json["server"] as JsonObject ?? json;
        return new UADiscoveryElement
        {
            ApplicationName = (string?)application["applicationName"] ?? (string?)json["serverName"] ?? "",
            ApplicationUriString = (string?)application["applicationUri"] ?? "",
            ProductUriString = (string?)application["productUri"] ?? "",
            ApplicationType = (string?)application["applicationType"] ?? "",
            DiscoveryUriStrings = (application["discoveryUrls"] as JsonArray)?.Select(u => (string)u!).ToArray() ??
                                  (json["discoveryUrl"] is { } url ? [(string)url!] : []),
            EndpointUrlString = (string?)json["endpointUrl"] ?? "",
            MessageSecurityMode = json["securityMode"] is { } mode ? Enum.Parse<UAMessageSecurityModes>((string)mode!) : default,
            SecurityPolicyUriString = (string?)json["securityPolicyUri"] ?? "",
            ServerCapabilities = (json["capabilities"] as JsonArray)?.Select(c => (string)c!).ToArray() ?? [],
        };
    }
}

public class UADiscoveryElementCollection : Collection<UADiscoveryElement>
{
    public UADiscoveryElementCollection() { }
    public UADiscoveryElementCollection(IEnumerable<UADiscoveryElement> elements) : base(elements.ToList()) { }
}
