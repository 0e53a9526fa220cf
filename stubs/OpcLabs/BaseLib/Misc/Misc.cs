// Stand-in for small SDK parts: OpcLabs.BaseLib.Annotations, .ValueDomains, .ComInterop, .Portable, .Instrumentation, .Timing, .IO.Extensions.
using System.Diagnostics;

namespace OpcLabs.BaseLib.Annotations
{
    /// <summary>Names the domain of values that a property or parameter accepts.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.Field)]
    public sealed class ValueDomainAttribute(Type valueDomainType) : Attribute
    {
        public Type ValueDomainType { get; } = valueDomainType;
    }
}

namespace OpcLabs.BaseLib.ValueDomains
{
    /// <summary>Value domain: a UNC (\\name) or DNS computer name.</summary>
    public sealed class UncOrDnsComputerNameValueDomain
    {
    }
}

namespace OpcLabs.BaseLib.ComInterop
{
    /// <summary>COM VARIANT types (VARENUM values); Vector, Array and ByRef combine with a base type.</summary>
    public enum VarTypes
    {
        Empty = 0, Null = 1, I2 = 2, I4 = 3, R4 = 4, R8 = 5, Cy = 6, Date = 7, BStr = 8, Dispatch = 9, Error = 10, Bool = 11,
        Variant = 12, Unknown = 13, Decimal = 14, I1 = 16, UI1 = 17, UI2 = 18, UI4 = 19, I8 = 20, UI8 = 21, Int = 22, UInt = 23,
        Vector = 0x1000, Array = 0x2000, ByRef = 0x4000,
    }

    /// <summary>Same numeric values as <see cref="VarTypes"/>.</summary>
    public enum VarType
    {
        Empty = 0, Null = 1, I2 = 2, I4 = 3, R4 = 4, R8 = 5, Cy = 6, Date = 7, BStr = 8, Dispatch = 9, Error = 10, Bool = 11,
        Variant = 12, Unknown = 13, Decimal = 14, I1 = 16, UI1 = 17, UI2 = 18, UI4 = 19, I8 = 20, UI8 = 21, Int = 22, UInt = 23,
        Vector = 0x1000, Array = 0x2000, ByRef = 0x4000,
    }
}

namespace OpcLabs.BaseLib.Portable
{
    public class CustomException : Exception
    {
        public CustomException(string message) : base(message) { }

        public CustomException(string message, Exception? innerException) : base(message, innerException) { }
    }
}

namespace OpcLabs.BaseLib.Instrumentation
{
    /// <summary>A log entry raised as an event.</summary>
    public class LogEntryEventArgs(string source, TraceEventType eventType, int eventId, string message) : EventArgs
    {
        public string Source { get; } = source;
        public TraceEventType EventType { get; } = eventType;
        public int EventId { get; } = eventId;
        public string Message { get; } = message;

        public override string ToString() => $"[{Source}] {EventType} {EventId}: {Message}";
    }
}

namespace OpcLabs.BaseLib.Timing
{
    public sealed class SystemTiming
    {
        public static SystemTiming Instance { get; } = new();

        /// <summary>Milliseconds since the system started.</summary>
        public long GetTickCount64() => Environment.TickCount64;
    }
}

namespace OpcLabs.BaseLib.IO.Extensions
{
    public static class StreamExtension
    {
        /// <summary>Reads the rest of the stream as text (leaves it open); returns the failure instead of throwing.</summary>
        public static Exception? TryReadToString(this Stream stream, out string? text)
        {
            text = null;
            try
            {
                using var reader = new StreamReader(stream, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
                text = reader.ReadToEnd();
                return null;
            }
            catch (Exception exception)
            {
                return exception;
            }
        }
    }
}
