// Stand-in for the SDK's UAEndpointDescriptor (which OPC UA server endpoint to talk to, how, and as whom).
using OpcLabs.EasyOpc.UA.Engine;

namespace OpcLabs.EasyOpc.UA;

/// <summary>How an endpoint of the server is chosen.</summary>
public class UAEndpointSelectionPolicy : ICloneable
{
    public const UAMessageSecurityModes AllModes = UAMessageSecurityModes.SecurityNone | UAMessageSecurityModes.SecuritySign | UAMessageSecurityModes.SecuritySignAndEncrypt;

    /// <summary>The message security modes the chosen endpoint may have; all three by default.</summary>
    public UAMessageSecurityModes AllowedMessageSecurityModes { get; set; } = AllModes;

    public object Clone() => new UAEndpointSelectionPolicy { AllowedMessageSecurityModes = AllowedMessageSecurityModes };
    public override bool Equals(object? obj) => obj is UAEndpointSelectionPolicy p && p.AllowedMessageSecurityModes == AllowedMessageSecurityModes;
    public override int GetHashCode() => AllowedMessageSecurityModes.GetHashCode();
    public override string ToString() => AllowedMessageSecurityModes.ToString();
}

/// <summary>An OPC UA endpoint: URL (or alias name), selection policy, user identity (UserName "" = anonymous).
/// A scheme-less "//host:port/path" means opc.tcp and is stored as "opc.tcp://host:port/path".</summary>
public class UAEndpointDescriptor : ICloneable
{
    public UAEndpointDescriptor() { }
    public UAEndpointDescriptor(string urlString) => UrlString = urlString;
    public UAEndpointDescriptor(UAEndpointDescriptor other)
    {
        (_urlString, UserName, Password) = (other._urlString, other.UserName, other.Password);
        EndpointSelectionPolicy = (UAEndpointSelectionPolicy)other.EndpointSelectionPolicy.Clone();
    }

    public static UAEndpointDescriptor Null => new();

    public string UrlString
    {
        get => _urlString;
        set => _urlString = UAEndpointUrl.Normalize(value ?? throw new ArgumentNullException(nameof(value)));
    }

    /// <summary>The URL as a Uri, or null when the text is not an absolute URL (empty, or an alias name).</summary>
    public Uri? Url => Uri.TryCreate(_urlString, UriKind.Absolute, out var uri) ? uri : null;
    public bool IsNull => _urlString == "";

    public UAEndpointSelectionPolicy EndpointSelectionPolicy
    {
        get => _policy;
        set => _policy = value ?? throw new ArgumentNullException(nameof(value));
    }

    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";

    public object Clone() => new UAEndpointDescriptor(this);
    public override bool Equals(object? obj) => obj is UAEndpointDescriptor o && string.Equals(o._urlString, _urlString, StringComparison.OrdinalIgnoreCase)
        && o._policy.Equals(_policy) && o.UserName == UserName && o.Password == Password;
    public override int GetHashCode() => HashCode.Combine(_urlString.ToUpperInvariant(), _policy, UserName);
    public override string ToString() => _urlString;

    private string _urlString = "";
    private UAEndpointSelectionPolicy _policy = new();
}
