// Stand-in for the SDK's command-line framework: how sequences of results are shown as tables.
namespace OpcLabs.CommandLine.Interaction
{
    public interface IViewSequenceInteraction { }

    public sealed class GenericInteractionTableViewSequenceInteraction : IViewSequenceInteraction
    {
        public TableParameters Parameters { get; } = new();

        public sealed class TableParameters
        {
            /// <summary>The width of the key column of key/value tables.</summary>
            public int MaximumKeyColumnWidth { get; set; } = 40;
        }
    }
}
