// Stand-in for the SDK's OPC UA server monitoring services (endpoint states, client sessions, client subscriptions).
using OpcLabs.EasyOpc.UA.OperationModel;

namespace OpcLabs.EasyOpc.UA.Services
{
    public interface IEasyUAServerEndpointMonitoring
    {
        event EventHandler<EasyUAServerEndpointStateChangedEventArgs> EndpointStateChanged;
    }

    public interface IEasyUAServerConnectionMonitoring
    {
        event EventHandler<EasyUAClientSessionConnectionEventArgs> ClientSessionConnected;
        event EventHandler<EasyUAClientSessionConnectionEventArgs> ClientSessionDisconnected;
    }

    public interface IEasyUAServerSubscriptionMonitoring
    {
        event EventHandler<EasyUAClientSubscriptionLifecycleEventArgs> ClientSubscriptionCreated;
        event EventHandler<EasyUAClientSubscriptionLifecycleEventArgs> ClientSubscriptionDeleted;
        event EventHandler<EasyUAClientSubscriptionLifecycleEventArgs> ClientSubscriptionChanged;
    }
}

namespace OpcLabs.EasyOpc.UA.Services.Internal { internal static class NamespaceMarker { } }
