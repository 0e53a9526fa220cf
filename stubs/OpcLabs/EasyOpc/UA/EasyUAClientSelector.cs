// Stand-in for the SDK's client selector of OPC UA client objects built on the UA client (which client they talk through).
namespace OpcLabs.EasyOpc.UA
{
    public class EasyUAClientSelector
    {
        /// <summary>True: the object keeps its own connections; false: it shares them with the other objects of the process.</summary>
        public bool Isolated { get; set; }
    }
}
