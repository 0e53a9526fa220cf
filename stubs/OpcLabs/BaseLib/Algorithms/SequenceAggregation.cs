// Stand-in for the SDK's OpcLabs.BaseLib.Algorithms.Internal (aggregation of input sequences over time).
using OpcLabs.BaseLib.Identification;

namespace OpcLabs.BaseLib.Algorithms.Internal
{
    /// <summary>An aggregate algorithm: each <see cref="Begin"/> starts a fresh, independent aggregation.</summary>
    public interface ISequenceAggregateAlgorithm<in TInput, in TTime, out TResult>
    {
        /// <summary>Name shown with the result; null = the algorithm's name.</summary>
        string? DisplayName => null;

        ISequenceAggregation<TInput, TTime, TResult> Begin();
    }

    /// <summary>One running aggregation: fed with inputs, then finished with the elapsed time.</summary>
    public interface ISequenceAggregation<in TInput, in TTime, out TResult>
    {
        void Add(TInput input);
        TResult Finish(TTime elapsed);
    }

    /// <summary>An algorithm made of three functions over a state: begin, add input, finish(elapsed).</summary>
    public sealed class DelegatingSequenceAggregateAlgorithm<TInput, TTime, TResult, TState>(
        Func<TState> begin, Func<TState, TInput, TState> add, Func<TState, TTime, TResult> finish, string? displayName = null)
        : ISequenceAggregateAlgorithm<TInput, TTime, TResult>
    {
        public string? DisplayName => displayName;

        public ISequenceAggregation<TInput, TTime, TResult> Begin() => new Aggregation(begin(), add, finish);

        private sealed class Aggregation(TState state, Func<TState, TInput, TState> add, Func<TState, TTime, TResult> finish)
            : ISequenceAggregation<TInput, TTime, TResult>
        {
            public void Add(TInput input) => state = add(state, input);
            public TResult Finish(TTime elapsed) => finish(state, elapsed);
        }
    }

    /// <summary>Runs the selected algorithms (by name, from the named values) over inputs; thread-safe.</summary>
    public class SequenceAggregationPad<TInput, TTime, TResult>(PropertyOrFieldNamedValues namedAlgorithms)
    {
        private readonly object _lock = new();
        private Dictionary<string, ISequenceAggregation<TInput, TTime, TResult>>? _aggregations;

        /// <summary>Names of the algorithms to run; takes effect at the next <see cref="BeginAggregation"/>.</summary>
        public HashSet<string> AggregateAlgorithmNameSet { get; set; } = new(StringComparer.Ordinal);

        public void BeginAggregation()
        {
            lock (_lock)
                _aggregations = AggregateAlgorithmNameSet.ToDictionary(name => name, name => GetAlgorithm(name).Begin(), StringComparer.Ordinal);
        }

        public void AggregateInput(TInput input)
        {
            lock (_lock)
            {
                if (_aggregations is null) BeginAggregation();
                foreach (var aggregation in _aggregations!.Values)
                    aggregation.Add(input);
            }
        }

        /// <summary>Finishes every running aggregation with the elapsed time; results sorted by algorithm name.</summary>
        public IEnumerable<KeyValuePair<string, TResult>> GetAggregateSortedDictionary(TTime elapsed)
        {
            lock (_lock)
            {
                if (_aggregations is null) BeginAggregation();
                return new SortedDictionary<string, TResult>(
                    _aggregations!.ToDictionary(pair => pair.Key, pair => pair.Value.Finish(elapsed)), StringComparer.Ordinal);
            }
        }

        public string GetAggregateAlgorithmDisplayName(string name) => GetAlgorithm(name).DisplayName ?? name;

        private ISequenceAggregateAlgorithm<TInput, TTime, TResult> GetAlgorithm(string name) =>
            namedAlgorithms.TryGetValue(name, out var value) && value is ISequenceAggregateAlgorithm<TInput, TTime, TResult> algorithm
                ? algorithm
                : throw new ArgumentException($"\"{name}\" is not a known aggregate algorithm for {typeof(TInput).Name} inputs.", nameof(name));
    }
}
