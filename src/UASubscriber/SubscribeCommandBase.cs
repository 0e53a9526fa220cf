using System;
using System.Globalization;
using System.Reflection;

using JetBrains.Annotations;

using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Timing;
using OpcLabs.BaseLib.Utilities.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub;
using OpcLabs.EasyOpc.UA.PubSub.OperationModel;

namespace OpcCmd.Commands.UASubscriber
{
    #region Class SubscribeCommandBase

    /// <summary>
    /// A base class for commands that subscribe to PubSub messages with <see cref="UASubscribeDataSetArguments"/>,
    /// given physically (connection address, queue, filters) or logically (names resolved through a publisher
    /// configuration), and run until stopped.
    /// </summary>
    internal abstract class SubscribeCommandBase : ArgumentsActionCommand<UASubscribeDataSetArguments>
    {
        /// <summary>
        /// The "DataSetMessage" event declaration, under which dataset and dataset field messages are reported.
        /// </summary>
        protected static readonly EventInfo DataSetMessageEventInfo = typeof(IEasyUASubscriber).GetEvent("DataSetMessage");

        /// <summary>
        /// Initializes a new instance of the <see cref="SubscribeCommandBase"/> class.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="parentCommand">The parent command.</param>
        /// <param name="interactiveUsage">The interactive usage.</param>
        /// <param name="createArgumentsFunction">The create arguments function.</param>
        protected SubscribeCommandBase(
            [NotNull] CommandLineApplication application,
            [NotNull] CommandBase parentCommand,
            int? interactiveUsage,
            [NotNull] [InstantHandle] Func<UASubscribeDataSetArguments> createArgumentsFunction)
            : base(Always.PassThroughNonNull(application, nameof(application)), parentCommand, interactiveUsage,
                Check.PassThroughNonNull(createArgumentsFunction, nameof(createArgumentsFunction)))
        {
        }

        /// <summary>
        /// Gets a value indicating whether the command generates events.
        /// </summary>
        /// <value>
        /// <c>true</c>: every subscription reports its messages as events.
        /// </value>
        public override bool GeneratesEvents => true;

        /// <summary>
        /// Gets the subscriber.
        /// </summary>
        /// <value>
        /// The subscriber.
        /// </value>
        protected abstract IEasyUASubscriber Subscriber { get; }

        /// <summary>
        /// Performs the subscribe operation.
        /// </summary>
        /// <param name="subscribeDataSetArguments">The subscribe dataset arguments.</param>
        /// <returns>Subscription handle.</returns>
        protected abstract int Subscribe(UASubscribeDataSetArguments subscribeDataSetArguments);

        /// <summary>
        /// Unsubscribes the given subscription.
        /// </summary>
        /// <param name="handle">The subscription handle.</param>
        protected abstract void Unsubscribe(int handle);

        /// <summary>
        /// Prolog - performed before the actual subscription activity.
        /// </summary>
        protected virtual void SubscribeProlog()
        {
            // Nothing to prepare here; derived classes begin their aggregations and header tracking.
        }

        /// <summary>
        /// Epilog - performed after the subscription has ended.
        /// </summary>
        /// <param name="ticksSubscribed">How long the subscription lasted, in milliseconds.</param>
        protected virtual void SubscribeEpilog(long ticksSubscribed)
        {
            // Nothing to report here; derived classes report their aggregates.
            Check.Requires(ticksSubscribed >= 0, nameof(ticksSubscribed));
        }

        /// <summary>
        /// Executes the command: subscribes, waits (for the time given by !wait, or until the user stops it), and
        /// unsubscribes.
        /// </summary>
        /// <returns><c>true</c> if the command is to be considered successfully executed.</returns>
        protected override bool ExecuteCommand()
        {
            // Elapsed time covers the whole run and feeds SubscribeEpilog (e.g. for the rates of the aggregates).
            long startTicks = SystemTiming.Instance.GetTickCount64();

            // Prolog for beginning aggregations etc.
            SubscribeProlog();

            // A subscription that fails (e.g. an address that cannot be used) throws out of here before any wait.
            ExecuteSynchronously(
                () => Subscribe(CurrentArguments),  // Initiate operation
                Unsubscribe);                       // Cancel (stop)

            long ticksElapsed = SystemTiming.Instance.GetTickCount64() - startTicks;

            // Epilog for ending aggregations etc.
            SubscribeEpilog(ticksElapsed);
            return true;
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
            base.Reset(parentCommand);

            // Physical parameters. Each option changes only what it names; the arguments persist between runs of an
            // interactive session.
            var addressParameter = AddParameter("connectionResourceAddress",
                "opc.udp://<host>[:<port>] | opc.eth://<MAC address> | mqtt://<host>[:<port>]");
            var publisherIdParameter = AddParameter("publisherId", "[Byte|UInt16|UInt32|UInt64|String]<value>");
            var transportProfileParameter = AddParameter("transportProfileName",
                EnumUtilities.NameChoiceSyntaxString(typeof(UAPubSubTransportProfile)));

            AddArgument(addressParameter.Name, "Connection resource address",
                (_, argument) => CurrentArguments.ConnectionResourceAddress = argument.ValueNotNull());
            AddArgument("brokerQueueName", "Broker queue name (MQTT topic; wildcards + and # allowed)",
                (_, argument) => CurrentArguments.BrokerQueueName = argument.ValueNotNull());
            AddOption($"--ConnectionResourceUri|-cru {addressParameter}", "Connection resource address (instead of the argument)",
                (_, option) => CurrentArguments.ConnectionResourceAddress = option.ValueNotNull());
            AddOption("--BrokerQueueName|-bqn <brokerQueueName>", "Broker queue name (instead of the argument)",
                (_, option) => CurrentArguments.BrokerQueueName = option.ValueNotNull());
            AddOption($"--ConnectionTransportProfileName|-ctpn {transportProfileParameter}",
                "Transport profile (default: from the scheme of the address)",
                (_, option) => CurrentArguments.TransportProfile = ParseEnum<UAPubSubTransportProfile>(option.ValueNotNull()));

            // Filters.
            AddOption($"--PublisherId|-pi {publisherIdParameter}", "Only messages of this publisher",
                (_, option) => CurrentArguments.PublisherId = ParsePublisherId(option.ValueNotNull()));
            AddOption("--DataSetWriterId|-dswi <uint16>", "Only dataset messages of this dataset writer",
                (_, option) => CurrentArguments.DataSetWriterId = ushort.Parse(option.ValueNotNull(), NumberStyles.None, CultureInfo.InvariantCulture));
            AddOption("--OriginPattern <pattern>", "Only messages whose origin (sender address, or MQTT topic) matches the wildcard pattern",
                (_, option) => CurrentArguments.OriginPattern = option.ValueNotNull());

            // Logical parameters, resolved through a publisher configuration.
            AddOption("--ResolverPublisherFileResourceUri|-rpfru <fileOrUri>", "Resolve the logical names from this publisher configuration file (UABinary)",
                (_, option) => CurrentArguments.ResolverPublisherFileResourceUri = option.ValueNotNull());
            AddOption("--ResolverPublisherEndpointUri|-rpeu <endpointUri>", "Resolve the logical names from the PubSub configuration of this publisher's server",
                (_, option) => CurrentArguments.ResolverPublisherEndpointUri = option.ValueNotNull());
            AddOption("--ConnectionName|-cn <name>", "Connection name (logical)",
                (_, option) => CurrentArguments.ConnectionName = option.ValueNotNull());
            AddOption("--WriterGroupName|-wgn <name>", "Writer group name (logical)",
                (_, option) => CurrentArguments.WriterGroupName = option.ValueNotNull());
            AddOption("--DataSetWriterName|-dswn <name>", "Dataset writer name (logical)",
                (_, option) => CurrentArguments.DataSetWriterName = option.ValueNotNull());
            AddOption("--PublishedDataSetName|-pdsn <name>", "Published dataset name (logical)",
                (_, option) => CurrentArguments.PublishedDataSetName = option.ValueNotNull());

            // In interactive mode wait is not added here.
            if (!IsInteractive)
                WaitCommand.AddToParent(this);
        }

        /// <summary>
        /// Parses a publisher Id given as a typed value, as in "[UInt16]30"; text without a type is a String Id.
        /// </summary>
        /// <param name="text">The text of the publisher Id.</param>
        /// <returns>The publisher Id.</returns>
        /// <exception cref="FormatException">The value is not of a publisher Id type.</exception>
        private object ParsePublisherId([NotNull] string text)
        {
            Check.RequiresNotNull(text, nameof(text));

            // OPC UA Part 14 allows these types only.
            var value = EvaluateObject(text);
            if (value is byte || value is ushort || value is uint || value is ulong || value is string)
                return value;
            throw new FormatException($"A publisher Id must be a Byte, UInt16, UInt32, UInt64 or String, e.g. [UInt16]30; \"{text}\" is not.");
        }
    }

    #endregion // Class SubscribeCommandBase
}
