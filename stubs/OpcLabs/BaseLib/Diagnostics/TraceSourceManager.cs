// Stand-in for the SDK's OpcLabs.BaseLib.Diagnostics.Managed (trace source registry).
using System.Collections.Concurrent;
using System.Diagnostics;

namespace OpcLabs.BaseLib.Diagnostics.Managed
{
    /// <summary>Process-wide trace sources, created once per name and cached.</summary>
    public sealed class TraceSourceManager
    {
        private readonly ConcurrentDictionary<string, TraceSource> _traceSources = new(StringComparer.Ordinal);

        public static TraceSourceManager Instance { get; } = new();

        public TraceSource ProtectedGetTraceSource(string name) =>
            _traceSources.GetOrAdd(name ?? "", n => new TraceSource(n));
    }
}
