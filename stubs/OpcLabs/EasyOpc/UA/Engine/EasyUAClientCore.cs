// Stand-in for the SDK's EasyUAClientCore shared parameters (OpcLabs.EasyOpc.UA.Engine).
namespace OpcLabs.EasyOpc.UA.Engine;

/// <summary>Parameters shared by all client objects of the process.</summary>
public class EasyUAClientSharedParameters : ICloneable
{
    public object Clone() => MemberwiseClone();
}

public static class EasyUAClientCore
{
    private static EasyUAClientSharedParameters _sharedParameters = new();

    public static EasyUAClientSharedParameters SharedParameters
    {
        get => _sharedParameters;
        set => _sharedParameters = value ?? throw new ArgumentNullException(nameof(value));
    }
}
