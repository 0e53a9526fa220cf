// Stand-in for the SDK's OpcLabs.BaseLib.Navigation (folder browse paths).
using System.Text;
using OpcLabs.BaseLib.Collections.Specialized;

namespace OpcLabs.BaseLib.Navigation
{
    /// <summary>
    /// A path of browse names, written <c>/A/B</c> (the leading slash is optional). A backslash escapes the next
    /// character, so <c>\/</c> is a slash inside a name and <c>\\</c> a backslash. Empty text or "/" is the empty path.
    /// </summary>
    public sealed class BrowsePath
    {
        public BrowsePath(IEnumerable<string> browseNames) => BrowseNames = new StringCollection(browseNames);

        public StringCollection BrowseNames { get; }

        public static BrowsePath Parse(string text)
        {
            var names = new List<string>();
            if (text.Length == 0 || text == "/")
                return new BrowsePath(names);
            int i = text[0] == '/' ? 1 : 0;
            var name = new StringBuilder();
            for (; i <= text.Length; i++)
            {
                if (i == text.Length || text[i] == '/')
                {
                    if (name.Length == 0)
                        throw new FormatException($"The browse path \"{text}\" contains an empty browse name.");
                    names.Add(name.ToString());
                    name.Clear();
                }
                else if (text[i] == '\\')
                {
                    if (++i == text.Length)
                        throw new FormatException($"The browse path \"{text}\" ends with an unfinished escape (\\).");
                    name.Append(text[i]);
                }
                else
                    name.Append(text[i]);
            }
            return new BrowsePath(names);
        }

        public override string ToString() =>
            "/" + string.Join("/", BrowseNames.Select(n => n.Replace("\\", "\\\\").Replace("/", "\\/")));

        /// <summary>The path as text (see <see cref="ToString"/>).</summary>
        internal static string Format(IEnumerable<string> browseNames) => new BrowsePath(browseNames).ToString();

        /// <summary>Whether the path begins with the names of the prefix (any path begins with the empty one).</summary>
        internal static bool StartsWith(IReadOnlyList<string> path, IReadOnlyList<string> prefix) =>
            path.Count >= prefix.Count && path.Take(prefix.Count).SequenceEqual(prefix);
    }
}
