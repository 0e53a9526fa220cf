using System;
using System.Collections.Generic;
using System.Globalization;

using JetBrains.Annotations;

using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Algorithms.Internal;
using OpcLabs.BaseLib.Collections.Generic.Extensions;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Extensions.Internal;
using OpcLabs.BaseLib.Identification;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub;
using OpcLabs.EasyOpc.UA.PubSub.OperationModel;

using static OpcLabs.BaseLib.Interaction.Extensions.IGenericInteractionExtension;

namespace OpcCmd.Commands.UASubscriber
{
    #region Class SubscribeDataSetCommandBase

    /// <summary>
    /// A base class for subscription commands whose subscription object returns PubSub headers
    /// at some point.
    /// </summary>
    /// <typeparam name="TUAPubSubHeader">Type of the PubSub header returned by the subscription object.</typeparam>
    internal abstract class SubscribeDataSetCommandBase<TUAPubSubHeader> : SubscribeCommandBase
        where TUAPubSubHeader : UAPubSubHeader
    {
        /// <summary>
        /// The pad that aggregates the incoming PubSub headers over time.
        /// </summary>
        private SequenceAggregationPad<TUAPubSubHeader, float, object> _temporalSequenceAggregationPad;

        /// <summary>
        /// Gets a value indicating whether only distinct PubSub headers are output.
        /// </summary>
        /// <value>
        /// <c>true</c> if only distinct headers are output; otherwise, <c>false</c>.
        /// </value>
        protected bool DistinctHeadersOnly { get; private set; }
        /// <summary>
        /// Maps aggregate names accepted by --Aggregates to the algorithms fed with headers; the
        /// pad and the option help are both built from it, so each Reset must see the same set.
        /// </summary>
        protected abstract PropertyOrFieldNamedValues AggregateAlgorithmNamedValues { get; }
        /// <summary>
        /// Used when --Aggregates is absent and in the option's help text; an override that returns
        /// a new set on each read keeps the pad's name set from sharing a set with later callers.
        /// </summary>
        protected abstract HashSet<string> DefaultAggregateAlgorithmNames { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SubscribeDataSetCommandBase{TUAPubSubHeader}"/> class.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="parentCommand">The parent command.</param>
        /// <param name="interactiveUsage">The interactive usage.</param>
        /// <param name="createArgumentsFunction">The create arguments function.</param>
        protected SubscribeDataSetCommandBase(
            [NotNull] CommandLineApplication application,
            [NotNull] CommandBase parentCommand,
            int? interactiveUsage,
            [NotNull] [InstantHandle] Func<UASubscribeDataSetArguments> createArgumentsFunction)
            : base(Always.PassThroughNonNull(application, nameof(application)), parentCommand, interactiveUsage,
                Check.PassThroughNonNull(createArgumentsFunction, nameof(createArgumentsFunction)))
        {
        }

        /// <summary>
        /// Gets the type of the default event declaring.
        /// </summary>
        /// <value>
        /// The type of the default event declaring.
        /// </value>
        public override Type DefaultEventDeclaringType => typeof(IEasyUASubscriber);

        /// <summary>
        /// Gets the name of the default event.
        /// </summary>
        /// <value>
        /// The name of the default event.
        /// </value>
        public override string DefaultEventName => "DataSetMessage";

        /// <summary>
        /// HashSet for storing distinct PubSub headers.
        /// </summary>
        private readonly HashSet<TUAPubSubHeader> _pubSubHeaderSet = new HashSet<TUAPubSubHeader>();

        /// <summary>
        /// PubSub header event handling
        /// </summary>
        /// <param name="pubSubHeader">PubSub header</param>
        protected void OnPubSubHeader(TUAPubSubHeader pubSubHeader)
        {
            // Work with a clone of the PubSub header.
            pubSubHeader = pubSubHeader.TypedClone();

            // Keeping track of unique headers
            lock (_pubSubHeaderSet)
            {
                // HashSet.Add returns false for a header equal to one already seen, so each
                // distinct header is printed once per capture; equality is whatever the header
                // type defines.
                if (_pubSubHeaderSet.Add(pubSubHeader))
                {
                    // With --DistinctHeadersOnly this is the only per-message output, because the
                    // dataset callback returns before printing field data.
                    if (DistinctHeadersOnly)
                    {
                        // Printing happens while the set lock is held, so a second thread cannot
                        // report the same new header before this one is printed.
                        GenericInteraction.Information(ServiceProvider, "", DateTime.Now.ToString(CultureInfo.CurrentCulture),
                            " Distinct header: ", pubSubHeader.ToString());
                    }
                }
            }

            // Temporal sequence aggregation
            _temporalSequenceAggregationPad.AggregateInput(pubSubHeader);
        }

        /// <summary>
        /// Method that resets the state.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        /// <remarks>
        /// Resets the state to what it was right after the command was created.
        /// </remarks>
        protected override void Reset(CommandBase parentCommand)
        {
            // The base reset runs first so that the option collection exists before the aggregate
            // options below are added.
            base.Reset(parentCommand);

            // A new pad is made on every reset, so aggregates from an earlier parse or capture
            // never carry over into the next one.
            _temporalSequenceAggregationPad = new SequenceAggregationPad<TUAPubSubHeader, float, object>(
                AggregateAlgorithmNamedValues);

            // The parameter text lists every name in AggregateAlgorithmNamedValues, so new
            // algorithms appear in the help without changes here.
            var aggregateParameter = AddParameter("aggregate", AggregateAlgorithmNamedValues.NameChoiceString);
            var aggregatesParameter = AddParameter("aggregates", INamedValuesUtilities.SetSyntaxString(aggregateParameter.ToString()));
            // The first handler runs when the option is absent and loads the defaults; the second
            // replaces the whole name set with the parsed list, so defaults are not added to an
            // explicit list.
            AddOption($"--Aggregates|-a {aggregatesParameter}",
                "List of aggregates to be reported after the capture is completed (default: " + AggregateAlgorithmNamedValues.FormatSet(DefaultAggregateAlgorithmNames) + ")",
                (_, option) => _temporalSequenceAggregationPad.AggregateAlgorithmNameSet.SetRange(DefaultAggregateAlgorithmNames),
                (_, option) =>
                    {
                        // Names are matched case-insensitively unless the program runs
                        // case-sensitive; an unknown name fails in ParseSet before the capture
                        // starts.
                        _temporalSequenceAggregationPad.AggregateAlgorithmNameSet = AggregateAlgorithmNamedValues.ParseSet(
                            option.ValueNotNull(), !ProgramOptions.CaseSensitive);
                    });

            // This flag is only ever set to true here; a run without the option starts from false
            // again, as the framework gives a handler's fields back when its option is not given.
            AddOption("--DistinctHeadersOnly|-dho", "Only output distinct PubSub headers",
                CommandOptionType.NoValue,
                (_, option) => DistinctHeadersOnly = true);
        }

        /// <summary>
        /// Epilog - performed after the actual subscription activity.
        /// </summary>
        /// <param name="ticksSubscribed">Number of milliseconds subscribed. Can be translated to 0 on very fast operations.</param>
        protected override void SubscribeEpilog(long ticksSubscribed)
        {
            // The tick count may be zero on very fast runs, and that is allowed; only negative
            // values are rejected.
            Check.Requires(ticksSubscribed >= 0,
                nameof(ticksSubscribed));

            // The base epilog runs before the aggregates are reported, so its output comes before
            // the statistics.
            base.SubscribeEpilog(ticksSubscribed);

            // Convert to seconds
            var secondsSubscribed = ticksSubscribed / 1000F;

            // Temporal sequence aggregation
            foreach (var keyValuePair in _temporalSequenceAggregationPad.GetAggregateSortedDictionary(secondsSubscribed))
                SetResultObject(keyValuePair.Value,
                    _temporalSequenceAggregationPad.GetAggregateAlgorithmDisplayName(keyValuePair.Key));
        }

        /// <summary>
        /// Prolog - performed before the actual subscription activity.
        /// </summary>
        protected override void SubscribeProlog()
        {
            // The set is cleared under the same lock that OnPubSubHeader uses, because callbacks
            // from an earlier subscription may still be running.
            lock (_pubSubHeaderSet)
            {
                // Clearing here makes headers seen in an earlier capture count as distinct again.
                _pubSubHeaderSet.Clear();
            }

            // Aggregation begins before the base prolog starts the subscription, so the first
            // headers received are already counted.
            _temporalSequenceAggregationPad.BeginAggregation();
            // The base prolog comes last so that both the header set and the pad are ready before
            // any message can arrive.
            base.SubscribeProlog();
        }
    }

    #endregion // Class SubscribeDataSetCommandBase
}
