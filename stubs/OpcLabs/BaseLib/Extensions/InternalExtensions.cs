// Stand-in for the SDK's OpcLabs.BaseLib.Extensions.Internal (string, array, bool and cloning helpers).
using System.Text;
using System.Text.RegularExpressions;

namespace OpcLabs.BaseLib.Extensions.Internal
{
    /// <summary>How an array is formatted on one line.</summary>
    public class ArrayFormattingParameters
    {
        public string Prefix { get; init; } = "[";
        public string Suffix { get; init; } = "]";
        public string Separator { get; init; } = ", ";
        /// <summary>Format string for elements that are IFormattable, e.g. "X2".</summary>
        public string? ElementFormat { get; init; }
        /// <summary>At most this many elements are shown, then <see cref="Ellipsis"/>; -1 = all.</summary>
        public int MaximumElementCount { get; init; } = -1;
        public string Ellipsis { get; init; } = "...";

        /// <summary>Compact: elements as contiguous hex pairs (meant for byte arrays).</summary>
        public static ArrayFormattingParameters Dense { get; } = new() { Prefix = "", Suffix = "", Separator = "", ElementFormat = "X2" };

        /// <summary>At most 5 elements, then an ellipsis.</summary>
        public static ArrayFormattingParameters LimitedTo5 { get; } = new() { MaximumElementCount = 5 };
    }

    public static class ArrayExtension
    {
        public static string ToString<T>(this T[] array, IFormatProvider? formatProvider, ArrayFormattingParameters parameters)
        {
            int count = parameters.MaximumElementCount < 0 ? array.Length : Math.Min(array.Length, parameters.MaximumElementCount);
            var parts = array.Take(count).Select(element => element is IFormattable formattable
                ? formattable.ToString(parameters.ElementFormat, formatProvider)
                : element?.ToString() ?? "").ToList();
            if (count < array.Length)
                parts.Add(parameters.Ellipsis);
            return parameters.Prefix + string.Join(parameters.Separator, parts) + parameters.Suffix;
        }
    }

    public static class StringExtension
    {
        /// <summary>Wildcard match of the whole input: <c>*</c> = any run of characters, <c>?</c> = one character.</summary>
        public static bool MatchPattern(this string input, string pattern, bool ignoreCase)
        {
            var regex = new StringBuilder("^");
            foreach (char c in pattern)
                regex.Append(c switch { '*' => ".*", '?' => ".", _ => Regex.Escape(c.ToString()) });
            regex.Append('$');
            var options = RegexOptions.Singleline | RegexOptions.CultureInvariant | (ignoreCase ? RegexOptions.IgnoreCase : 0);
            return Regex.IsMatch(input, regex.ToString(), options);
        }

        public static bool ContainsAny(this string input, string[] values, StringComparison comparison)
            => values.Any(value => value is not null && input.Contains(value, comparison));

        /// <summary>The rest of the string from <paramref name="startIndex"/>; empty when it is past the end.</summary>
        public static string Mid(this string input, int startIndex)
            => startIndex >= input.Length ? "" : input.Substring(startIndex);
    }

    public static class BooleanExtension
    {
        public static string ToYesOrNoStringCapitalized(this bool value) => value ? "Yes" : "No";
    }

    public static class ICloneableExtension
    {
        public static T TypedClone<T>(this T value) where T : ICloneable =>
            (T)value.Clone();
    }
}
