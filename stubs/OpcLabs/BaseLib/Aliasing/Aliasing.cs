// Stand-in for the SDK's OpcLabs.BaseLib.Aliasing(.Extensions) (process-wide alias names for values).
using System.Collections.Concurrent;

namespace OpcLabs.BaseLib.Aliasing
{
    public interface IAliasRepository
    {
        /// <summary>Sets the value of the alias, replacing an earlier value of the same name.</summary>
        void SetAlias(string name, object value);
    }

    /// <summary>Alias names (case-insensitive) mapped to values; the stand-in only keeps them, nothing looks them up.</summary>
    public sealed class AliasRepository : IAliasRepository
    {
        private readonly ConcurrentDictionary<string, object> _aliases = new(StringComparer.OrdinalIgnoreCase);

        public void SetAlias(string name, object value) => _aliases[name] = value ?? throw new ArgumentNullException(nameof(value));
    }

    public sealed class AliasingManagement
    {
        public static AliasingManagement Instance { get; } = new();

        public IAliasRepository AliasRepository { get; } = new AliasRepository();
    }
}

namespace OpcLabs.BaseLib.Aliasing.Extensions
{
    public static class IAliasRepositoryExtension
    {
        /// <summary>Adds the alias; the same name again replaces its value (so a second start in one process is harmless).</summary>
        public static void AddAlias(this IAliasRepository repository, string name, object value) => repository.SetAlias(name, value);
    }
}
