// Stand-in for the SDK's OpcLabs.Telemetry (usage telemetry switch; this stand-in never sends anything).
namespace OpcLabs.Telemetry
{
    public sealed class TelemetryManagement
    {
        public static TelemetryManagement Instance { get; } = new();

        /// <summary>Whether the user allows anonymous usage data; only recorded.</summary>
        public bool EnableUsageSegment { get; set; }

        /// <summary>Starts a telemetry session, ended by disposing the result. Nothing is collected or sent.</summary>
        public IDisposable Run() => new Session();

        private sealed class Session : IDisposable
        {
            public void Dispose() { }
        }
    }
}
