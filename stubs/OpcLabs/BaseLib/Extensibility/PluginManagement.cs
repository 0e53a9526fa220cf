// Stand-in for the SDK's OpcLabs.BaseLib.Extensibility.Internal (plug-in listing).
namespace OpcLabs.BaseLib.Extensibility.Internal
{
    public interface IPluginManagement
    {
        IReadOnlyList<string> PluginNames { get; }
    }

    /// <summary>A fixed list of plug-in names.</summary>
    public sealed class PluginManagement : IPluginManagement
    {
        public PluginManagement(IEnumerable<string> pluginNames) =>
            PluginNames = (pluginNames ?? throw new ArgumentNullException(nameof(pluginNames))).ToArray();

        public PluginManagement(params string[] pluginNames) : this((IEnumerable<string>)pluginNames) { }

        public IReadOnlyList<string> PluginNames { get; }
    }
}
