// Stand-in for the SDK's standard qualified names (namespace 0: data encoding names and common browse names of the OPC UA specification).
namespace OpcLabs.EasyOpc.UA.AddressSpace.Standard;

/// <summary>Standard qualified names. Each access returns a new UAQualifiedName.</summary>
public static class UABrowseNames
{
    public static UAQualifiedName DefaultBinary => new("Default Binary");
    public static UAQualifiedName DefaultXml => new("Default XML");
    public static UAQualifiedName DefaultJson => new("Default JSON");
    public static UAQualifiedName InputArguments => new("InputArguments");
    public static UAQualifiedName OutputArguments => new("OutputArguments");
    public static UAQualifiedName EnumStrings => new("EnumStrings");
    public static UAQualifiedName EnumValues => new("EnumValues");
    public static UAQualifiedName NamespaceArray => new("NamespaceArray");
    public static UAQualifiedName ServerArray => new("ServerArray");
    public static UAQualifiedName ServerStatus => new("ServerStatus");
    public static UAQualifiedName StartTime => new("StartTime");
    public static UAQualifiedName CurrentTime => new("CurrentTime");
    public static UAQualifiedName State => new("State");
    public static UAQualifiedName BuildInfo => new("BuildInfo");
    public static UAQualifiedName ServiceLevel => new("ServiceLevel");
    public static UAQualifiedName ServerCapabilities => new("ServerCapabilities");
    public static UAQualifiedName MaxArrayLength => new("MaxArrayLength");
    public static UAQualifiedName ServerDiagnostics => new("ServerDiagnostics");
    public static UAQualifiedName ServerDiagnosticsSummary => new("ServerDiagnosticsSummary");
    public static UAQualifiedName CurrentSessionCount => new("CurrentSessionCount");
    public static UAQualifiedName CurrentSubscriptionCount => new("CurrentSubscriptionCount");
    public static UAQualifiedName CumulatedSubscriptionCount => new("CumulatedSubscriptionCount");
    public static UAQualifiedName ServerRedundancy => new("ServerRedundancy");
    public static UAQualifiedName RedundancySupport => new("RedundancySupport");
    public static UAQualifiedName NodeVersion => new("NodeVersion");
    public static UAQualifiedName DataTypeVersion => new("DataTypeVersion");
    public static UAQualifiedName EngineeringUnits => new("EngineeringUnits");
    public static UAQualifiedName EURange => new("EURange");
    public static UAQualifiedName Definition => new("Definition");
    public static UAQualifiedName Size => new("Size");
    public static UAQualifiedName Writable => new("Writable");
    public static UAQualifiedName OpenCount => new("OpenCount");
    public static UAQualifiedName MimeType => new("MimeType");

    /// <summary>(standard name, fresh value) pairs in declaration order.</summary>
    internal static IEnumerable<(string Name, UAQualifiedName Value)> All() => typeof(UABrowseNames).GetProperties()
        .Where(p => p.PropertyType == typeof(UAQualifiedName)).Select(p => (p.Name, (UAQualifiedName)p.GetValue(null)!));
}
