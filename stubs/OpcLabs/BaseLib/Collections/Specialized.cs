// Stand-in for the SDK's OpcLabs.BaseLib.Collections.Specialized (string collections and dictionaries).
using System.Collections;
using System.Collections.ObjectModel;

namespace OpcLabs.BaseLib.Collections.Specialized
{
    /// <summary>An ordered, clonable collection of strings.</summary>
    public class StringCollection : Collection<string>, IReadOnlyList<string>, ICloneable
    {
        public StringCollection() { }

        public StringCollection(IEnumerable<string> items) : base(items.ToList()) { }

        public virtual object Clone() => new StringCollection(this);

        public override string ToString() => string.Join(", ", this);
    }

    /// <summary>A set of strings (ordinal comparison).</summary>
    public class StringSet : HashSet<string>, ICloneable
    {
        public StringSet() : base(StringComparer.Ordinal) { }

        public StringSet(IEnumerable<string> items) : base(items, StringComparer.Ordinal) { }

        public virtual object Clone() => new StringSet(this);

        public override string ToString() => string.Join(", ", this.Order(StringComparer.Ordinal));
    }

    /// <summary>A dictionary from strings to objects, whose values may again be dictionaries.</summary>
    public class StringObjectDictionary : Dictionary<string, object?>
    {
        public StringObjectDictionary() { }

        public StringObjectDictionary(IDictionary<string, object?> dictionary) : base(dictionary) { }

        /// <summary>Flattens nested dictionaries; nested keys are joined to their parent key by <paramref name="combineKeys"/>.</summary>
        public IDictionary<string, object?> Flatten(Func<string, string, string> combineKeys)
        {
            var result = new Dictionary<string, object?>();
            foreach (var pair in this)
                FlattenInto(result, pair.Key, pair.Value, combineKeys);
            return result;
        }

        private static void FlattenInto(Dictionary<string, object?> result, string key, object? value, Func<string, string, string> combineKeys)
        {
            if (value is IDictionary nested)
            {
                foreach (DictionaryEntry entry in nested)
                    FlattenInto(result, combineKeys(key, entry.Key?.ToString() ?? ""), entry.Value, combineKeys);
            }
            else
                result[key] = value;
        }
    }
}
