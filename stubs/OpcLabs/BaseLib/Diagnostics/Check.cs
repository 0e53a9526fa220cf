// Stand-in for the SDK's OpcLabs.BaseLib.Diagnostics (argument checks and assertions).
using System.Diagnostics.CodeAnalysis;

namespace OpcLabs.BaseLib.Diagnostics
{
    /// <summary>Argument checks and assertions; this stand-in always checks.</summary>
    public static class Check
    {
        public static void RequiresNotNull<T>([NotNull] T value, string? parameterName = null)
        {
            if (value is null) throw new ArgumentNullException(parameterName ?? "value");
        }

        public static void Requires([DoesNotReturnIf(false)] bool condition, string? parameterName = null)
        {
            if (!condition) throw new ArgumentException("The argument does not meet the requirement.", parameterName);
        }

        public static void RequiresAllNotNull<T>([NotNull] IEnumerable<T>? values, string? parameterName = null)
        {
            RequiresNotNull(values, parameterName);
            if (values.Any(value => value is null))
                throw new ArgumentException("The sequence contains a null element.", parameterName);
        }

        public static T PassThroughNonNull<T>([NotNull] T? value, string? parameterName = null)
        {
            RequiresNotNull(value, parameterName);
            return value;
        }

        public static void AssertNotNull<T>([NotNull] T value)
        {
            if (value is null) throw new InvalidOperationException("Assertion failed: a value that must not be null is null.");
        }
    }

    /// <summary>Checks that are always performed.</summary>
    public static class Always
    {
        public static void RequiresNotNull<T>([NotNull] T value, string? parameterName = null) => Check.RequiresNotNull(value, parameterName);

        /// <summary>Throws TException, made with its (string parameterName) constructor when it has one.</summary>
        public static void Requires<TException>([DoesNotReturnIf(false)] bool condition, string? parameterName = null)
            where TException : Exception
        {
            if (condition) return;
            throw typeof(TException).GetConstructor(new[] { typeof(string) })?.Invoke(new object?[] { parameterName }) as Exception
                ?? new ArgumentException("The argument does not meet the requirement.", parameterName);
        }

        public static T PassThroughNonNull<T>([NotNull] T? value, string? parameterName = null) => Check.PassThroughNonNull(value, parameterName);
    }

    /// <summary>Extension forms of the argument checks.</summary>
    public static class CheckExtension
    {
        public static void RequiresNotNull<T>([NotNull] this T value, string? parameterName = null) => Check.RequiresNotNull(value, parameterName);

        public static T PassThroughNonNull<T>([NotNull] this T? value, string? parameterName = null) => Check.PassThroughNonNull(value, parameterName);
    }

    /// <summary>Marks a trace listener that records traces (registered as a service when present).</summary>
    public interface ITraceRecordingControl
    {
    }
}
