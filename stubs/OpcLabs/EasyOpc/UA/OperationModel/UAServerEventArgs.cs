// Stand-in for the SDK's OPC UA operation model: the failure of an OPC UA operation and the events of the server.
namespace OpcLabs.EasyOpc.UA.OperationModel
{
    /// <summary>An OPC UA operation failed with a (bad) status code; the message starts with the status code symbol.</summary>
    public class UAException : BaseLib.OperationModel.OperationException
    {
        public UAException(UAStatusCode statusCode, string? text = null, Exception? innerException = null)
            : base($"{statusCode}: {text ?? statusCode.Description}", innerException) => StatusCode = statusCode;

        /// <summary>Takes the status code symbol (e.g. "BadNodeIdUnknown").</summary>
        public UAException(string statusCodeSymbol, string? text = null, Exception? innerException = null)
            : this(new UAStatusCode { CodeBitsSymbol = statusCodeSymbol }, text, innerException) { }

        public UAStatusCode StatusCode { get; }
    }

    /// <summary>A client session was opened or closed on the server.</summary>
    public class EasyUAClientSessionConnectionEventArgs(uint sessionId, string clientAddress, string endpointUrlString,
        string userName, UAMessageSecurityModes securityMode) : EventArgs
    {
        public uint SessionId { get; } = sessionId;
        public string ClientAddress { get; } = clientAddress;
        public string EndpointUrlString { get; } = endpointUrlString;
        public string UserName { get; } = userName;
        public UAMessageSecurityModes SecurityMode { get; } = securityMode;

        public override string ToString() => $"Session {SessionId} from {ClientAddress} on {EndpointUrlString}, " +
                                             $"{SecurityMode}, {(UserName == "" ? "anonymous" : "user " + UserName)}";
    }

    /// <summary>An endpoint of the server opened, closed or failed (State "Open", "Closed" or "Failed").</summary>
    public class EasyUAServerEndpointStateChangedEventArgs(string endpointUrlString, string state, Exception? exception = null) : EventArgs
    {
        public string EndpointUrlString { get; } = endpointUrlString;
        public string State { get; } = state;
        public Exception? Exception { get; } = exception;

        public override string ToString() => $"{EndpointUrlString} {State}" + (Exception is null ? "" : $": {Exception.Message}");
    }

    /// <summary>A subscription of a client session was created, changed (monitored items added or removed) or deleted.</summary>
    public class EasyUAClientSubscriptionLifecycleEventArgs(uint sessionId, uint subscriptionId, double publishingInterval,
        int monitoredItemCount) : EventArgs
    {
        public uint SessionId { get; } = sessionId;
        public uint SubscriptionId { get; } = subscriptionId;
        public double PublishingInterval { get; } = publishingInterval;
        public int MonitoredItemCount { get; } = monitoredItemCount;

        public override string ToString() => $"Subscription {SubscriptionId} of session {SessionId}: publishing interval " +
                                             $"{PublishingInterval} ms, {MonitoredItemCount} monitored item(s)";
    }
}
