// Stand-in for the SDK's OpcLabs.BaseLib.Collections.Generic.* (comparer, functional list, enumerable helpers).
using System.Collections;

namespace OpcLabs.BaseLib.Collections.Generic.Internal
{
    /// <summary>Case-insensitive string comparison under the invariant culture.</summary>
    public sealed class CaseInsensitiveInvariantCultureEqualityComparer : IEqualityComparer<string>
    {
        public static CaseInsensitiveInvariantCultureEqualityComparer Default { get; } = new();

        public bool Equals(string? x, string? y) => StringComparer.InvariantCultureIgnoreCase.Equals(x, y);

        public int GetHashCode(string obj) => StringComparer.InvariantCultureIgnoreCase.GetHashCode(obj);
    }

    /// <summary>An immutable singly linked (cons) list; ToString gives <c>(a, b, c)</c>.</summary>
    public sealed class FunctionalList<T> : IEnumerable<T>
    {
        internal static readonly FunctionalList<T> EmptyList = new(default!, null);

        private readonly T _head;
        private readonly FunctionalList<T>? _tail;

        internal FunctionalList(T head, FunctionalList<T>? tail) => (_head, _tail) = (head, tail);

        public IEnumerator<T> GetEnumerator()
        {
            for (var list = this; list._tail is not null; list = list._tail)
                yield return list._head;
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public override string ToString() => "(" + string.Join(", ", this) + ")";
    }

    public static class FunctionalList
    {
        public static FunctionalList<T> Empty<T>() => FunctionalList<T>.EmptyList;

        /// <summary>Prepends <paramref name="head"/> to <paramref name="tail"/>.</summary>
        public static FunctionalList<T> Construct<T>(T head, FunctionalList<T> tail) =>
            new(head, tail ?? throw new ArgumentNullException(nameof(tail)));
    }
}

namespace OpcLabs.BaseLib.Collections.Generic.Utilities
{
    public static class EnumerableUtilities
    {
        /// <summary>A sequence of the one given element.</summary>
        public static IEnumerable<T> One<T>(this T element) => new[] { element };
    }
}

namespace OpcLabs.BaseLib.Collections.Generic.Extensions
{
    public static class CollectionExtension
    {
        public static IEnumerable<T> AppendOne<T>(this IEnumerable<T> source, T element) => source.Append(element);

        /// <summary>The index of the first element equal to <paramref name="value"/>, or -1.</summary>
        public static int IndexOf<T>(this IReadOnlyList<T> list, T value)
        {
            for (int i = 0; i < list.Count; i++)
                if (EqualityComparer<T>.Default.Equals(list[i], value))
                    return i;
            return -1;
        }

        /// <summary>Replaces the contents of the collection with the given items.</summary>
        public static void SetRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            var list = items.ToList(); // the items may be the collection itself
            collection.Clear();
            foreach (var item in list)
                collection.Add(item);
        }
    }
}
