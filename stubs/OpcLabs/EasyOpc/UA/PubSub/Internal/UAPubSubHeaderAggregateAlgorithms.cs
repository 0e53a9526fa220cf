// Stand-in for the SDK's aggregate algorithms over PubSub headers (statistics reported when a subscription ends).
using System.Globalization;
using OpcLabs.BaseLib.Algorithms.Internal;
using OpcLabs.EasyOpc.UA.PubSub.OperationModel;
using OpcLabs.EasyOpc.UA.PubSub.Services.OperationModel;

namespace OpcLabs.EasyOpc.UA.PubSub.Internal
{
    /// <summary>How many headers came, how many of them were distinct, and at what rate.</summary>
    public sealed class UAPubSubHeaderStatistics(int headerCount, int distinctHeaderCount, float seconds)
    {
        public int HeaderCount { get; } = headerCount;
        public int DistinctHeaderCount { get; } = distinctHeaderCount;
        public float Seconds { get; } = seconds;
        public float HeadersPerSecond { get; } = seconds > 0 ? headerCount / seconds : 0;
    }

    /// <summary>A count of headers with its rate.</summary>
    public sealed record UAPubSubHeaderCount(int Count, float PerSecond)
    {
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0} ({1:0.##}/s)", Count, PerSecond);
    }

    /// <summary>Algorithms over any kind of PubSub header.</summary>
    public abstract class UAPubSubHeaderAggregateAlgorithms<THeader> where THeader : UAPubSubHeader
    {
        protected static ISequenceAggregateAlgorithm<THeader, float, object> Statistics(string displayName) =>
            new DelegatingSequenceAggregateAlgorithm<THeader, float, object, (int Count, HashSet<THeader> Distinct)>(
                () => (0, new HashSet<THeader>()),
                (state, header) =>
                {
                    state.Distinct.Add(header);
                    return (state.Count + 1, state.Distinct);
                },
                (state, seconds) => new UAPubSubHeaderStatistics(state.Count, state.Distinct.Count, seconds),
                displayName);

        /// <summary>The number of headers for each key, sorted by the key.</summary>
        protected static ISequenceAggregateAlgorithm<THeader, float, object> CountBy(Func<THeader, string> key, string displayName) =>
            new DelegatingSequenceAggregateAlgorithm<THeader, float, object, SortedDictionary<string, int>>(
                () => new SortedDictionary<string, int>(StringComparer.Ordinal),
                (counts, header) =>
                {
                    counts[key(header)] = counts.GetValueOrDefault(key(header)) + 1;
                    return counts;
                },
                (counts, seconds) => counts.Select(pair => KeyValuePair.Create(pair.Key,
                    new UAPubSubHeaderCount(pair.Value, seconds > 0 ? pair.Value / seconds : 0))).ToList(),
                displayName);

        /// <summary>The distinct headers for each key, sorted by the key.</summary>
        protected static ISequenceAggregateAlgorithm<THeader, float, object> GroupBy(Func<THeader, string> key, string displayName) =>
            new DelegatingSequenceAggregateAlgorithm<THeader, float, object, SortedDictionary<string, List<THeader>>>(
                () => new SortedDictionary<string, List<THeader>>(StringComparer.Ordinal),
                (groups, header) =>
                {
                    var group = groups.TryGetValue(key(header), out var list) ? list : groups[key(header)] = new List<THeader>();
                    if (!group.Contains(header))
                        group.Add(header);
                    return groups;
                },
                (groups, _) => groups.ToList(),
                displayName);
    }

    /// <summary>The aggregates over dataset headers (names as given to --Aggregates).</summary>
    public sealed class UADataSetHeaderAggregateAlgorithms : UAPubSubHeaderAggregateAlgorithms<UADataSetHeader>
    {
        public static UADataSetHeaderAggregateAlgorithms Instance { get; } = new();

        public ISequenceAggregateAlgorithm<UADataSetHeader, float, object> DataSetHeaderStatistics { get; } =
            Statistics("Dataset header statistics");

        public ISequenceAggregateAlgorithm<UADataSetHeader, float, object> OriginStatistics { get; } =
            CountBy(header => header.Origin, "Origin statistics");
    }

    /// <summary>The aggregates over capture headers (names as given to --Aggregates).</summary>
    public sealed class UACaptureHeaderAggregateAlgorithms : UAPubSubHeaderAggregateAlgorithms<UACaptureHeader>
    {
        public static UACaptureHeaderAggregateAlgorithms Instance { get; } = new();

        public ISequenceAggregateAlgorithm<UACaptureHeader, float, object> CaptureHeaderStatistics { get; } =
            Statistics("Capture header statistics");

        public ISequenceAggregateAlgorithm<UACaptureHeader, float, object> OriginStatistics { get; } =
            CountBy(header => header.Origin, "Origin statistics");

        public ISequenceAggregateAlgorithm<UACaptureHeader, float, object> PublisherStatistics { get; } =
            CountBy(header => UAPubSubHeader.FormatPublisherId(header.PublisherId), "Publisher statistics");

        public ISequenceAggregateAlgorithm<UACaptureHeader, float, object> GroupByOrigin { get; } =
            GroupBy(header => header.Origin, "Headers grouped by origin");
    }
}
