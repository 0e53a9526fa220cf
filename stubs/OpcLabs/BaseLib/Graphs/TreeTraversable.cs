// Stand-in for the SDK's OpcLabs.BaseLib.Graphs (tree traversal).
namespace OpcLabs.BaseLib.Graphs
{
    public interface ITreeTraversable
    {
        IEnumerable<object> GetRootObjects();
        IEnumerable<object> GetChildObjects(object position);
    }

    public interface ITreeTraversable<TPosition> : ITreeTraversable where TPosition : notnull
    {
        IEnumerable<TPosition> Roots { get; }
        IEnumerable<TPosition> GetChildren(TPosition position);

        IEnumerable<object> ITreeTraversable.GetRootObjects() => Roots.Cast<object>();
        IEnumerable<object> ITreeTraversable.GetChildObjects(object position) => GetChildren((TPosition)position).Cast<object>();
    }

    /// <summary>A tree given by its roots and a child function; both are evaluated only when walked.</summary>
    public sealed class DelegatingTreeTraversable<TPosition>(IEnumerable<TPosition> roots, Func<TPosition, IEnumerable<TPosition>> getChildren)
        : ITreeTraversable<TPosition> where TPosition : notnull
    {
        public IEnumerable<TPosition> Roots => roots;

        public IEnumerable<TPosition> GetChildren(TPosition position)
        {
            foreach (var child in getChildren(position)) // deferred: runs when enumerated
                yield return child;
        }
    }
}
