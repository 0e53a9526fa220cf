// Stand-in for the SDK's OPC Classic server elements, technologies and operation arguments (OpcLabs.EasyOpc, .OperationModel).
namespace OpcLabs.EasyOpc
{
    /// <summary>The OPC technologies a client can work with.</summary>
    [Flags]
    public enum OpcTechnologies
    {
        None = 0,
        Classic = 1,
        Xml = 2,
        UA = 4,
    }

    /// <summary>An OPC server found on a machine.</summary>
    public sealed class ServerElement
    {
        public string MachineName { get; init; } = "";
        public string ProgId { get; init; } = "";
        public string VersionIndependentProgId { get; init; } = "";
        public Guid Clsid { get; init; }
        public string Description { get; init; } = "";
        public string Vendor { get; init; } = "";
        public ServerCategories ServerCategories { get; init; } = new();

        public override string ToString() => $"{ProgId} {Clsid:B} \"{Description}\" ({ServerCategories})";
    }

    public class ServerElementCollection : List<ServerElement>
    {
        public ServerElementCollection(IEnumerable<ServerElement> elements) : base(elements) { }
    }
}

namespace OpcLabs.EasyOpc.OperationModel
{
    /// <summary>What every OPC Classic operation names: the server, and a state that the caller gets back.</summary>
    public abstract class OpcOperationArguments : ICloneable
    {
        protected OpcOperationArguments() { }

        protected OpcOperationArguments(OpcOperationArguments other)
        {
            ServerDescriptor = (ServerDescriptor)other.ServerDescriptor.Clone();
            State = other.State;
        }

        public ServerDescriptor ServerDescriptor
        {
            get => _serverDescriptor;
            set => _serverDescriptor = value ?? throw new ArgumentNullException(nameof(value));
        }

        public object? State { get; set; }

        public abstract object Clone();

        private ServerDescriptor _serverDescriptor = new();
    }
}
