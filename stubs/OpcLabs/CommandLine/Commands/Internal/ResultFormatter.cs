// Stand-in for the SDK's command-line framework: how results are shown, and typed values entered.
using System.Collections;
using System.Globalization;
using System.Reflection;
using OpcLabs.BaseLib.Graphs;

namespace OpcLabs.CommandLine.Commands.Internal
{
    internal static class ResultFormatter
    {
        private const int DefaultMaximumRows = 100;

        /// <summary>The lines that show a value: scalars as text, sequences as rows, pairs as a table, trees indented.</summary>
        public static List<string> Format(object? value, string? title, int keyWidth, string? viewSpecification)
        {
            var lines = new List<string>();
            if (value is null || IsScalar(value))
            {
                lines.Add(title is null ? Text(value) : $"{title}: {Text(value)}");
                return lines;
            }
            if (title is not null)
                lines.Add(title + ":");
            var indent = title is null ? "" : "  ";
            switch (value)
            {
                case ITreeTraversable tree:
                    foreach (var root in tree.GetRootObjects())
                        AddTree(lines, tree, root, indent);
                    break;
                case IEnumerable sequence:
                    var (first, last, maximum) = ParseViewSpecification(viewSpecification);
                    var rows = sequence.Cast<object?>().ToList();
                    var shown = rows.Skip(first).Take(Math.Max(0, Math.Min(last, rows.Count - 1) - first + 1)).ToList();
                    foreach (var row in shown.Take(maximum))
                        lines.Add(indent + Row(row, keyWidth));
                    if (shown.Count > maximum)
                        lines.Add(indent + $"... ({shown.Count - maximum} more; use -!vs=::N<maximum> to show more)");
                    if (rows.Count == 0)
                        lines.Add(indent + "(none)");
                    break;
                default:
                    if (HasOwnToString(value))
                        lines.Add(indent + Text(value));
                    else
                        foreach (var (name, member) in Members(value))
                            lines.Add(indent + Pad(name, keyWidth) + Text(member));
                    break;
            }
            return lines;
        }

        /// <summary>The member at the dotted path; dictionary keys count as members.</summary>
        public static object? Extract(object? value, string path)
        {
            foreach (var name in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                if (value is null)
                    throw new ArgumentException($"The result has no member '{name}' (it is null).");
                if (value is IDictionary dictionary)
                {
                    var key = dictionary.Keys.Cast<object>().FirstOrDefault(k =>
                        string.Equals(k.ToString(), name, StringComparison.OrdinalIgnoreCase));
                    value = key is not null
                        ? dictionary[key]
                        : throw new ArgumentException($"The result has no key '{name}'.");
                    continue;
                }
                var property = value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(p => p.GetIndexParameters().Length == 0 &&
                                         string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                value = property is not null
                    ? property.GetValue(value)
                    : throw new ArgumentException($"The result of type {value.GetType().Name} has no member '{name}'.");
            }
            return value;
        }

        /// <summary>The messages of the exception and of its inner exceptions, each said once.</summary>
        public static string DescribeException(Exception exception)
        {
            var messages = new List<string>();
            for (Exception? e = exception; e is not null; e = e.InnerException)
                if (!messages.Any(message => message.Contains(e.Message)))
                    messages.Add(e.Message);
            return string.Join(" ", messages);
        }

        private static void AddTree(List<string> lines, ITreeTraversable tree, object position, string indent)
        {
            lines.Add(indent + Text(position));
            IEnumerable<object> children;
            try
            {
                children = tree.GetChildObjects(position).ToList();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                lines.Add(indent + "  *** " + DescribeException(exception));
                return;
            }
            foreach (var child in children)
                AddTree(lines, tree, child, indent + "  ");
        }

        private static string Row(object? row, int keyWidth)
        {
            if (row is not null && row.GetType() is { IsGenericType: true } type &&
                type.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
                return Pad(Text(type.GetProperty("Key")!.GetValue(row)), keyWidth) +
                       Text(type.GetProperty("Value")!.GetValue(row));
            if (row is DictionaryEntry entry)
                return Pad(Text(entry.Key), keyWidth) + Text(entry.Value);
            if (row is null || IsScalar(row) || HasOwnToString(row) || row is IEnumerable)
                return Text(row);
            return string.Join("; ", Members(row).Select(m => $"{m.Name}: {Text(m.Value)}"));
        }

        private static IEnumerable<(string Name, object? Value)> Members(object value) =>
            value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0 && p.CanRead)
                .Select(p => (p.Name, SafeGet(p, value)));

        private static object? SafeGet(PropertyInfo property, object instance)
        {
            try
            {
                return property.GetValue(instance);
            }
            catch (TargetInvocationException exception)
            {
                return "*** " + DescribeException(exception.InnerException ?? exception);
            }
        }

        /// <summary>The key padded to the column width; a longer key is shown whole.</summary>
        private static string Pad(string key, int width) => key.PadRight(width) + " ";

        /// <summary>The text of a value; sequences inside a row are shown in braces.</summary>
        private static string Text(object? value) => value switch
        {
            null => "(null)",
            string text => text,
            byte[] bytes => BitConverter.ToString(bytes),
            IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
            IEnumerable sequence when !HasOwnToString(value) =>
                "{" + string.Join(", ", sequence.Cast<object?>().Select(Text)) + "}",
            _ => value.ToString() ?? "",
        };

        private static bool IsScalar(object value) =>
            value is string or IFormattable or bool or char or byte[] or Type or System.Runtime.CompilerServices.ITuple;

        private static bool HasOwnToString(object value) =>
            value.GetType().GetMethod(nameof(ToString), Type.EmptyTypes)?.DeclaringType is { } declaringType &&
            declaringType != typeof(object) && !declaringType.IsGenericType ||
            value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(KeyValuePair<,>);

        private static (int First, int Last, int Maximum) ParseViewSpecification(string? specification)
        {
            int first = 0, last = int.MaxValue, maximum = DefaultMaximumRows;
            if (string.IsNullOrEmpty(specification))
                return (first, last, maximum);
            var parts = specification.Split(':');
            if (parts.Length > 3 || parts.Length > 2 && parts[2].Length != 0 && !parts[2].StartsWith('N'))
                throw new FormatException($"The view specification '{specification}' is not of the form [<first>]:[<last>]:[N<maximum>].");
            if (parts[0].Length != 0)
                first = int.Parse(parts[0], CultureInfo.InvariantCulture);
            if (parts.Length > 1 && parts[1].Length != 0)
                last = int.Parse(parts[1], CultureInfo.InvariantCulture);
            if (parts.Length > 2 && parts[2].Length > 1)
                maximum = int.Parse(parts[2][1..], CultureInfo.InvariantCulture);
            return (first, last, maximum);
        }
    }

    /// <summary>Parses "[Type]value" and "[Type[]]{a,b}"; text without a type is a string.</summary>
    internal static class TypedValueParser
    {
        public static object? Parse(string text)
        {
            if (!text.StartsWith('[') || text.IndexOf(']') is var end && end < 0)
                return text;
            if (text[end - 1] == '[' && text.IndexOf(']', end + 1) is var close and > 0) // "[Type[]]"
                end = close;
            var typeName = text[1..end];
            var valueText = text[(end + 1)..];
            if (typeName.EndsWith("[]", StringComparison.Ordinal))
            {
                var elementType = ResolveType(typeName[..^2]);
                var body = valueText.Trim();
                if (!body.StartsWith('{') || !body.EndsWith('}'))
                    throw new FormatException($"An array value must be written in braces, as in [{typeName}]{{1,2,3}}.");
                var elements = body[1..^1].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                var array = Array.CreateInstance(elementType, elements.Length);
                for (var i = 0; i < elements.Length; i++)
                    array.SetValue(Convert(elements[i], elementType), i);
                return array;
            }
            return Convert(valueText, ResolveType(typeName));
        }

        private static object Convert(string text, Type type)
        {
            if (type == typeof(string))
                return text;
            if (type.IsEnum)
                return Enum.Parse(type, text, ignoreCase: !ProgramOptions.CaseSensitive);
            if (type == typeof(Guid))
                return Guid.Parse(text);
            if (type == typeof(TimeSpan))
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static Type ResolveType(string name)
        {
            var type = Type.GetType("System." + name, false, !ProgramOptions.CaseSensitive) ??
                       Type.GetType(name, false, !ProgramOptions.CaseSensitive) ??
                       AppDomain.CurrentDomain.GetAssemblies()
                           .Select(a => a.GetTypes().FirstOrDefault(t => t.IsPublic && t.IsEnum &&
                               string.Equals(t.Name, name, ProgramOptions.StringComparison)))
                           .FirstOrDefault(t => t is not null);
            return type is not null && (type.IsPrimitive || type.IsEnum || type == typeof(string) ||
                                        type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid) ||
                                        type == typeof(TimeSpan))
                ? type
                : throw new FormatException($"'{name}' is not a type that a value can be given in.");
        }
    }
}
