// Stand-in for the SDK's OpcLabs.Telemetry (usage telemetry switch; this stand-in never sends anything).
namespace OpcLabs.Telemetry
{
    public sealed class TelemetryManagement
    {
        private int _activeSessions;

        public static TelemetryManagement Instance { get; } = new();

        /// <summary>Whether the user allows anonymous usage data; only recorded.</summary>
        public bool EnableUsageSegment { get; set; }

        public bool IsRunning => Volatile.Read(ref _activeSessions) > 0;

        /// <summary>Starts a telemetry session, ended by disposing the result. Nothing is collected or sent.</summary>
        public IDisposable Run()
        {
            Interlocked.Increment(ref _activeSessions);
            return new Session(this);
        }

        private sealed class Session : IDisposable
        {
            private TelemetryManagement? _owner;

            public Session(TelemetryManagement owner) => _owner = owner;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _owner, null) is { } owner)
                    Interlocked.Decrement(ref owner._activeSessions);
            }
        }
    }
}
