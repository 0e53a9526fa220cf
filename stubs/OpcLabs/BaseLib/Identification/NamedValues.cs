// Stand-in for the SDK's OpcLabs.BaseLib.Identification (tables of named values).
using System.Reflection;

namespace OpcLabs.BaseLib.Identification
{
    public interface INamedValues
    {
        IEnumerable<KeyValuePair<string, object>> ToNameValuePairs();
        IEnumerable<KeyValuePair<object, string>> ToValueNamePairs();
    }

    /// <summary>A table of unique names (ordinal) and their values, in the order given.</summary>
    public class NamedValues : INamedValues
    {
        private readonly List<KeyValuePair<string, object>> _pairs;
        private readonly Dictionary<string, object> _byName = new(StringComparer.Ordinal);

        public NamedValues(IEnumerable<KeyValuePair<string, object>> nameValuePairs)
        {
            _pairs = nameValuePairs.ToList();
            foreach (var pair in _pairs)
                if (!_byName.TryAdd(pair.Key, pair.Value))
                    throw new ArgumentException($"The name \"{pair.Key}\" is given more than once.", nameof(nameValuePairs));
        }

        public IReadOnlyList<string> Names => _pairs.Select(pair => pair.Key).ToList();

        /// <summary>The names as a choice syntax, e.g. <c>A|B|C</c>.</summary>
        public string NameChoiceString => string.Join("|", Names);

        public IEnumerable<KeyValuePair<string, object>> ToNameValuePairs() => _pairs;

        public IEnumerable<KeyValuePair<object, string>> ToValueNamePairs() => _pairs.Select(pair => KeyValuePair.Create(pair.Value, pair.Key));

        public bool TryGetValue(string name, out object? value) => _byName.TryGetValue(name, out value);

        /// <summary>The names joined for display, e.g. in help defaults.</summary>
        public string FormatSet(IEnumerable<string> names) => string.Join(",", names);

        /// <summary>Parses a comma-separated list of names into their canonical spelling; an unknown name throws ArgumentException.</summary>
        public HashSet<string> ParseSet(string text, bool ignoreCase)
        {
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            var result = new HashSet<string>(StringComparer.Ordinal);
            foreach (var name in text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                result.Add(Names.FirstOrDefault(n => string.Equals(n, name, comparison))
                    ?? throw new ArgumentException($"Unknown name \"{name}\"; the valid names are: {string.Join(", ", Names)}."));
            return result;
        }
    }

    /// <summary>
    /// The public properties and fields of a type whose type is assignable to a value type: static members when
    /// <c>instance</c> is null, members of <c>instance</c> otherwise.
    /// </summary>
    public class PropertyOrFieldNamedValues(object? instance, Type declaringType, Type valueType)
        : NamedValues(Collect(instance, declaringType, valueType))
    {
        private static IEnumerable<KeyValuePair<string, object>> Collect(object? instance, Type declaringType, Type valueType)
        {
            var flags = BindingFlags.Public | (instance is null ? BindingFlags.Static : BindingFlags.Instance);
            foreach (var member in declaringType.GetMembers(flags).OrderBy(member => member.MetadataToken))
            {
                var value = member switch
                {
                    PropertyInfo p when p.CanRead && p.GetIndexParameters().Length == 0 && valueType.IsAssignableFrom(p.PropertyType) => p.GetValue(instance),
                    FieldInfo f when valueType.IsAssignableFrom(f.FieldType) => f.GetValue(instance),
                    _ => null,
                };
                if (value is not null)
                    yield return KeyValuePair.Create(member.Name, value);
            }
        }
    }

    public static class INamedValuesUtilities
    {
        /// <summary>Syntax of a comma-separated set of elements.</summary>
        public static string SetSyntaxString(string elementSyntax) => $"{elementSyntax}[,{elementSyntax}]...";
    }
}
