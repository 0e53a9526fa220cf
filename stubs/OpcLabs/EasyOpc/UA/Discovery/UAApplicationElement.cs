// Stand-in for the SDK's UAApplicationElement (an OPC UA application description, as in the Part 4 ApplicationDescription).
namespace OpcLabs.EasyOpc.UA.Discovery;

public class UAApplicationElement
{
    public string ApplicationName { get; set; } = "";
    public string ApplicationUriString { get; set; } = "";
    public string ProductUriString { get; set; } = "";
    /// <summary>Server, Client, ClientAndServer or DiscoveryServer.</summary>
    public string ApplicationType { get; set; } = "";
    public string[] DiscoveryUriStrings { get; set; } = Array.Empty<string>();

    public override string ToString() => $"\"{ApplicationName}\" {ApplicationUriString} ({ApplicationType})" +
        (DiscoveryUriStrings.Length == 0 ? "" : " at " + string.Join(", ", DiscoveryUriStrings));
}
