// Stand-in for the SDK's EasyUAServerCore (for now: the default endpoint of the server stand-in).
namespace OpcLabs.EasyOpc.UA;

public class EasyUAServerCore
{
    public static UAEndpointDescriptor DefaultEndpointDescriptor => new("opc.tcp://localhost:48040");
}
