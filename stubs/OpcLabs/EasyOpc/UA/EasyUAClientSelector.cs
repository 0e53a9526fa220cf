// Stand-in for the SDK's selector of the UA client that a higher-level client (PubSub, file transfer) works through.
namespace OpcLabs.EasyOpc.UA
{
    public class EasyUAClientSelector
    {
        /// <summary>Whether the client object is kept apart from other client objects (its own connections).</summary>
        public bool Isolated { get; set; }
    }
}
