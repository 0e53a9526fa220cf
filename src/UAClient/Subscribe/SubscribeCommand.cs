using System;
using System.Collections.Generic;
using System.Reflection;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Algorithms.Internal;
using OpcLabs.BaseLib.Collections.Generic.Extensions;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Extensions.Internal;
using OpcLabs.BaseLib.Identification;
using OpcLabs.BaseLib.Instrumentation;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.BaseLib.Timing;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.OperationModel;
using OpcLabs.EasyOpc.UA.OperationModel.Internal;
using OpcCmd.Commands.UA;

namespace OpcCmd.Commands.UAClient.Subscribe
{
    /// <summary>
    /// Subscribe command: subscribes one monitored item, aggregates the received notifications and
    /// reports the chosen aggregates when stopped.
    /// </summary>
    internal class SubscribeCommand : ArgumentsActionCommand<UAMonitoredItemArguments>
    {
        // EVENTS /////////////////////////////////////////////////////

        private static readonly EventInfo DataChangeNotificationEventInfo =
            typeof(IEasyUAClient).GetEvent(nameof(IEasyUAClient.DataChangeNotification));


        // PROPERTIES /////////////////////////////////////////////////

        protected PropertyOrFieldNamedValues AggregateAlgorithmNamedValues { get; } =
            new PropertyOrFieldNamedValues(
                EasyUAMonitoredItemChangedEventArgsAggregateAlgorithms.Instance,
                    typeof(EasyUAMonitoredItemChangedEventArgsAggregateAlgorithms),
                    typeof(ISequenceAggregateAlgorithm<EasyUAMonitoredItemChangedEventArgs, float, object>)
            );

        /// <summary>
        /// Also used as the first usage example in Reset.
        /// </summary>
        public const string BasicUsageExample = "//server1.example:51210/UA/SampleServer nsu=http://test.org/UA/Data/;i=10849";


        // FIELDS /////////////////////////////////////////////////////

        private SequenceAggregationPad<EasyUAMonitoredItemChangedEventArgs, float, object> _temporalSequenceAggregationPad;


        // CONSTRUCTORS ///////////////////////////////////////////////

        public SubscribeCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(
                Check.PassThroughNonNull(application, nameof(application)),
                parentCommand,
                -1,
                () => new EasyUAMonitoredItemArguments()
            )
        {
            // application was checked non-null by the base call argument.
            application.Description = "Subscribe to notifications on a node";
        }


        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("subscribe|s", app =>
            {
                new SubscribeCommand(app, parentCommand);
            });
        }


        // PROPERTIES /////////////////////////////////////////////////

        public IEasyUAClient Client => ((UAClientCommand)ParentCommand).Target;

        public override Type DefaultEventDeclaringType
        {
            get { return typeof(IEasyUAClient);}
        }

        public override string DefaultEventName
        {
            get { return nameof(IEasyUAClient.DataChangeNotification); }
        }

        public override bool GeneratesEvents
        {
            get { return true; }
        }

        protected HashSet<string> DefaultAggregateAlgorithmNames
        {
            // Returns a new empty set on each call, so callers cannot change a shared default; no
            // aggregates are reported by default.
            get { return new HashSet<string> {}; }
        }



        // PROTECTED METHODS //////////////////////////////////////////

        protected override bool ExecuteCommand()
        {
            ExecuteSubscribeCommand(((UAClientCommand)ParentCommand).Target, CurrentArguments);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Pad is recreated per Reset, so aggregations from an earlier run are not carried
            // over.
            _temporalSequenceAggregationPad = new SequenceAggregationPad<EasyUAMonitoredItemChangedEventArgs, float, object>(AggregateAlgorithmNamedValues);
            UACommandParts.MonitoredItemArguments(this, () => CurrentArguments);

            var aggregateParameter = AddParameter("aggregate", AggregateAlgorithmNamedValues.NameChoiceString);
            // Set syntax built from the single aggregate name choices.
            var aggregatesParameter = AddParameter("aggregates", INamedValuesUtilities.SetSyntaxString(aggregateParameter.ToString()));
            // First handler restores the defaults when the option is absent; second parses the
            // given set, case-sensitive only if the program option says so.
            AddOption(string.Format("--Aggregates|-a {0}", aggregatesParameter),
                "List of aggregates to be reported after the operation is completed (default: " +
                    AggregateAlgorithmNamedValues.FormatSet(DefaultAggregateAlgorithmNames) +
                ")",
                (_, option) => _temporalSequenceAggregationPad.AggregateAlgorithmNameSet.SetRange(
                    DefaultAggregateAlgorithmNames),
                (_, option) => _temporalSequenceAggregationPad.AggregateAlgorithmNameSet =
                    AggregateAlgorithmNamedValues.ParseSet(option.ValueNotNull(), ignoreCase: !ProgramOptions.CaseSensitive));

            // Add other info texts
            AddUsageExample(BasicUsageExample);
            AddUsageExample("//server1.example:51210/UA/SampleServer nsu=http://test.org/UA/Data/;i=10849 200");
            AddUsageExample("//server1.example:51210/UA/SampleServer --NodeStandardName Server_ServerStatus_CurrentTime");
            AddUsageExample("//server1.example:51210/UA/SampleServer nsu=http://test.org/UA/Data/;i=10849 --Aggregates StateStatistics");
            AddUsageExample("https://server1.example:51212/UA/SampleServer ns=2;i=10854");

            // The multiple subcommand casts this parent to SubscribeCommand, so it must be added
            // only here.
            MultipleCommand.AddToParent(this);
            // In interactive mode wait is not added here.
            if (!IsInteractive)
                WaitCommand.AddToParent(this);
        }

        /// <summary>
        /// Subscribes one item with the local callback and returns its handle for Unsubscribe.
        /// </summary>
        protected virtual int Subscribe(IEasyUAClient client, UAMonitoredItemArguments monitoredItemArguments)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(monitoredItemArguments, nameof(monitoredItemArguments));

            SubscribePrologMessage("Subscribing data change");

            int handle = client.SubscribeMonitoredItem(monitoredItemArguments, ClientOnDataChangeNotification);

            // For demo purposes:
            GenericInteraction.Information(ServiceProvider, "Monitored item handle: ", handle.ToString());

            return handle;
        }

        protected virtual void Unsubscribe(IEasyUAClient client, int handle)
        {
            Check.RequiresNotNull(client, nameof(client));

            // Suppressed before unsubscribing so late notifications are not printed after the
            // unsubscribe message.
            SuppressEventOutput();

            // Force the remaining data change notifications to appear before the following console messages
            lock (InteractionProvider)
            {
                // Logging
                GenericInteraction.Information(ServiceProvider, "Unsubscribing data change (monitored item handle ", handle.ToString(), ")...");
            }

            client.UnsubscribeMonitoredItem(handle);
        }

        protected internal virtual void SubscribeEpilog(long ticksSubscribed)
        {
            // Ticks are milliseconds; e.g. 2500 gives 2.5 seconds for time-based aggregates.
            Check.Requires(ticksSubscribed >= 0, nameof(ticksSubscribed));

            var elapsedSeconds = ticksSubscribed / 1000.0F;

            // One result per chosen aggregate, in the sorted dictionary's order, named by its
            // display name.
            foreach (var keyValuePair in _temporalSequenceAggregationPad.GetAggregateSortedDictionary(elapsedSeconds))
            {
                SetResultObject(keyValuePair.Value, _temporalSequenceAggregationPad.GetAggregateAlgorithmDisplayName(keyValuePair.Key));
            }
        }

        /// <summary>
        /// Must run before subscribing so the first notifications are counted.
        /// </summary>
        protected internal virtual void SubscribeProlog()
        {
            _temporalSequenceAggregationPad.BeginAggregation();
        }

        internal void AggregateDataChangeNotification(EasyUADataChangeNotificationEventArgs eventArgs)
        {
            Check.RequiresNotNull(eventArgs, nameof(eventArgs));

            // Used by both this command and the multiple subcommand.
            _temporalSequenceAggregationPad.AggregateInput(eventArgs);
        }

        private void ClientOnDataChangeNotification(object sender, EasyUADataChangeNotificationEventArgs eventArgs)
        {
            Check.RequiresNotNull(sender, nameof(sender));
            Check.RequiresNotNull(eventArgs, nameof(eventArgs));

            AggregateDataChangeNotification(eventArgs);

            AddEvent(DataChangeNotificationEventInfo, sender, eventArgs);
        }

        private void EasyUAClientOnLogEntry(object sender, LogEntryEventArgs eventArgs)
        {
            Check.RequiresNotNull(eventArgs, nameof(eventArgs));
        }

        private void ExecuteSubscribeCommand(IEasyUAClient client, UAMonitoredItemArguments monitoredItemArguments)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(monitoredItemArguments, nameof(monitoredItemArguments));

            // Same timing as the multiple variant: elapsed covers the whole run and feeds
            // SubscribeEpilog.
            long startTicks = SystemTiming.Instance.GetTickCount64();

            // Prolog for beginning aggregations etc.
            SubscribeProlog();

            // Execute
            ExecuteSynchronously(
                () => Subscribe(client, monitoredItemArguments), // Initiate operation
                handle => Unsubscribe(client, handle));  // Cancel (stop)

            long endTicks = SystemTiming.Instance.GetTickCount64();
            long ticksElapsed = endTicks - startTicks;

            // Epilog for ending aggregations etc.
            SubscribeEpilog(ticksElapsed);
        }
    }
}
