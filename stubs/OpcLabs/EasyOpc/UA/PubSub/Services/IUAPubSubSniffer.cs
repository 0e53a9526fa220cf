// Stand-in for the SDK's PubSub sniffer service: captures of the traffic at the transport, network and dataset levels.
using OpcLabs.EasyOpc.UA.PubSub.OperationModel;
using OpcLabs.EasyOpc.UA.PubSub.Services.OperationModel;

namespace OpcLabs.EasyOpc.UA.PubSub.Services
{
    /// <summary>The levels at which PubSub traffic is captured.</summary>
    [Flags]
    public enum UAPubSubCaptureTypes
    {
        None = 0,
        /// <summary>Each datagram or broker message as received (its bytes).</summary>
        TransportMessage = 1,
        /// <summary>Each network message as decoded (or the failure to decode it).</summary>
        NetworkMessage = 2,
        /// <summary>Each dataset message inside a network message.</summary>
        DataSetMessage = 4,
        AllPubSubMessages = NetworkMessage | DataSetMessage,
    }

    public delegate void UAPubSubCaptureEventHandler(object sender, UAPubSubCaptureEventArgs e);

    /// <summary>Captures PubSub traffic of a connection (the filters of the arguments apply).</summary>
    public interface IUAPubSubSniffer
    {
        /// <summary>Raised for the captures of subscriptions made without a callback.</summary>
        event UAPubSubCaptureEventHandler Capture;

        int SubscribeCapture(UASubscribeDataSetArguments arguments, UAPubSubCaptureTypes captureTypes,
            UAPubSubCaptureEventHandler? callback);

        void UnsubscribeCapture(int handle);
    }
}
