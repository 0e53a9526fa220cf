// Stand-in for the SDK's OpcLabs.BaseLib.Internal (VoidObject, ValueInfo).
namespace OpcLabs.BaseLib.Internal
{
    /// <summary>The "no arguments/no result" object; a singleton.</summary>
    public sealed class VoidObject : ICloneable
    {
        private VoidObject() { }

        public static VoidObject Instance { get; } = new();

        public object Clone() => this;

        public override string ToString() => "";
    }

    /// <summary>Wraps a value so that result formatting treats it as a plain value.</summary>
    public class ValueInfo : Info
    {
        public ValueInfo() { }

        public ValueInfo(object? value) => Value = value;

        public object? Value { get; set; }

        public override string ToString() => Value?.ToString() ?? "";
    }
}
