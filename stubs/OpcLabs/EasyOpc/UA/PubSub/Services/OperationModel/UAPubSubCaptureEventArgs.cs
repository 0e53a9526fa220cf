// Stand-in for the SDK's PubSub sniffer captures (capture header and event arguments).
using OpcLabs.EasyOpc.UA.PubSub.OperationModel;

namespace OpcLabs.EasyOpc.UA.PubSub.Services.OperationModel
{
    /// <summary>The header of a capture: its level and what identifies the message's source.</summary>
    public class UACaptureHeader : UAPubSubHeader
    {
        public UAPubSubCaptureTypes CaptureType { get; set; }

        /// <summary>The kind of message, e.g. "ua-data", "DiscoveryResponse" or "KeyFrame"; null when not decoded.</summary>
        public string? MessageType { get; set; }

        public override object Clone() => MemberwiseClone();

        protected override IEnumerable<object?> IdentityParts() =>
            base.IdentityParts().Concat(new object?[] { CaptureType, MessageType });

        public override string ToString() => $"{CaptureType}, " + base.ToString() + (MessageType is null ? "" : ", " + MessageType);
    }

    /// <summary>
    /// One capture: the bytes received (transport message), the decoded network or dataset message, or, with
    /// <see cref="Exception"/>, the bytes that could not be decoded.
    /// </summary>
    public class UAPubSubCaptureEventArgs : EventArgs
    {
        public UAPubSubCaptureEventArgs(UACaptureHeader captureHeader, object? captureData, Exception? exception = null)
        {
            CaptureHeader = captureHeader;
            CaptureData = captureData;
            Exception = exception;
        }

        public UACaptureHeader CaptureHeader { get; }

        public object? CaptureData { get; }

        public Exception? Exception { get; }

        public override string ToString() =>
            CaptureHeader + (Exception is not null ? ": *** Failure: " + Exception.Message
                : CaptureData is byte[] bytes ? $": {bytes.Length} bytes" : "");
    }
}
