// Stand-in for the SDK's OPC UA client services (connection monitoring, connection control, node registration).
using OpcLabs.EasyOpc.UA.OperationModel;

namespace OpcLabs.EasyOpc.UA.Services
{
    public interface IEasyUAClientConnectionMonitoring
    {
        event EasyUAServerConditionChangedEventHandler ServerConditionChanged;
    }

    /// <summary>Keeps the connection to a server open while a lock is held.</summary>
    public interface IEasyUAClientConnectionControl
    {
        int LockConnection(UAEndpointDescriptor endpointDescriptor);
        void UnlockConnection(int lockHandle);
    }

    /// <summary>Registers nodes with the server (RegisterNodes), which keeps the connection open while registered.</summary>
    public interface IEasyUAClientNodeRegistration
    {
        int RegisterNode(UANodeArguments nodeArguments);
        void UnregisterNode(int registrationHandle);
    }
}

namespace OpcLabs.EasyOpc.UA.Services.Extensions { internal static class NamespaceMarker { } }
