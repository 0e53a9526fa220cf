// Stand-in for the SDK's OpcLabs.BaseLib.Utilities.Internal, .Threading.Utilities and .IO.Utilities (parsing and formatting helpers).
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

namespace OpcLabs.BaseLib.Utilities.Internal
{
    public static class EnumUtilities
    {
        /// <summary>The enum's member names as a choice syntax, e.g. <c>A|B|C</c>.</summary>
        public static string NameChoiceSyntaxString(Type enumType) => string.Join("|", Enum.GetNames(enumType));

        /// <summary>Syntax of a comma-separated list of elements.</summary>
        public static string MultipleChoiceSyntaxString(string elementSyntax) => $"{elementSyntax}[,{elementSyntax}]...";
    }

    /// <summary>A "flags object" is a class whose public settable bool properties are the flags.</summary>
    public static class FlagsObjectUtilities
    {
        public static string NameChoiceString(Type flagsObjectType) => string.Join("|", flagsObjectType
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.PropertyType == typeof(bool) && p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
            .OrderBy(p => p.MetadataToken).Select(p => p.Name));

        public static string MultipleChoiceString(string elementSyntax) => $"{elementSyntax}[,{elementSyntax}]...";
    }

    public static class UInt32Utilities
    {
        /// <summary>Parses a UInt32 in decimal or 0x-prefixed hexadecimal; bad text throws.</summary>
        public static uint ParseAllowHex(string s)
        {
            var text = s.Trim();
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? uint.Parse(text.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture)
                : uint.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture);
        }
    }

    public static class ConvertUtilities
    {
        public static string ToHexString(byte[] bytes, string separator) =>
            string.Join(separator, bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
    }

    public static class TimeSpanUtilities
    {
        private static readonly Regex NumberWithUnit = new(@"^(\d+(?:\.\d+)?)\s*(ms|s|m|min|h|d)?$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Parses a duration: a number with a unit (500ms, 5s, 2m or 2min, 1h, 1d; a bare number is milliseconds),
        /// an ISO 8601 duration (PT5S) or a TimeSpan text (00:00:05).
        /// </summary>
        public static TimeSpan ParseDuration(string text, IFormatProvider formatProvider, bool ignoreCase)
        {
            var trimmed = ignoreCase ? text.Trim().ToLowerInvariant() : text.Trim();
            var match = NumberWithUnit.Match(trimmed);
            if (match.Success)
            {
                double number = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                return match.Groups[2].Value switch
                {
                    "" or "ms" => TimeSpan.FromMilliseconds(number),
                    "s" => TimeSpan.FromSeconds(number),
                    "m" or "min" => TimeSpan.FromMinutes(number),
                    "h" => TimeSpan.FromHours(number),
                    _ => TimeSpan.FromDays(number),
                };
            }
            try
            {
                if (trimmed.StartsWith('P') || trimmed.StartsWith('p'))
                    return XmlConvert.ToTimeSpan(trimmed.ToUpperInvariant());
                if (trimmed.Contains(':'))
                    return TimeSpan.Parse(trimmed, formatProvider);
            }
            catch (Exception exception) when (exception is FormatException or OverflowException)
            {
            }
            throw new FormatException($"\"{text}\" is not a valid duration (examples: 500ms, 5s, 2min, 1h, PT5S, 00:00:05).");
        }
    }
}

namespace OpcLabs.BaseLib.Threading.Utilities
{
    public static class TimeoutUtilities
    {
        /// <summary>"Infinite" for Timeout.Infinite (-1), otherwise the number of milliseconds.</summary>
        public static string TimeoutToString(int timeout) =>
            timeout == Timeout.Infinite ? "Infinite" : timeout.ToString(CultureInfo.InvariantCulture);
    }
}

namespace OpcLabs.BaseLib.IO.Utilities
{
    public static class PathUtilities
    {
        /// <summary>Adds the extension only when the path has none; a path with an extension is kept as it is.</summary>
        public static string WeakChangeExtension(this string path, string extension) =>
            Path.HasExtension(path) ? path : Path.ChangeExtension(path, extension);
    }
}
