using System;
using System.Linq;
using System.Reflection;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Collections.Generic.Internal;
using OpcLabs.BaseLib.Collections.Generic.Utilities;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Extensions.Internal;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.OperationModel;

namespace OpcCmd.Commands.UAClient.Subscribe
{
    /// <summary>
    /// Subcommand "multiple" of subscribe: builds an array of monitored item arguments from the
    /// parent's arguments, expanded by attribute IDs and repeat count, and subscribes them all in
    /// one call.
    /// </summary>
    internal class MultipleCommand : UAClientMultipleCommandBase
    {
        // EVENTS /////////////////////////////////////////////////////

        private static readonly EventInfo DataChangeNotificationEventInfo =
            typeof(IEasyUAClient).GetEvent(nameof(IEasyUAClient.DataChangeNotification));


        // CONSTRUCTORS ///////////////////////////////////////////////

        public MultipleCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(application, parentCommand)
        {
        }


        // PUBLIC METHODS /////////////////////////////////////////////

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("multiple", app =>
            {
                new MultipleCommand(app, parentCommand);
            });
        }


        // PROTECTED METHODS //////////////////////////////////////////

        protected override bool ExecuteCommand()
        {
            // The cast is guaranteed to succeed (because we call AddToParent with the appropriate command).
            SubscribeCommand subscribeCommand = (SubscribeCommand)ParentCommand;
            Check.AssertNotNull(subscribeCommand);

            // Arguments...
            var useDefaultRepeat = true;

            // Copy so that the parent's arguments object is not modified; State starts as an empty
            // functional list that SetState prepends to.
            UAMonitoredItemArguments baseArguments = new UAMonitoredItemArguments(subscribeCommand.Arguments);
            baseArguments.State = FunctionalList.Empty<object>();

            // Deferred LINQ sequence; nothing is built until ToArray at the end.
            var argumentsSequence = new[]{ baseArguments }.AsEnumerable();

            // Without parameterization, generate Cartesian product of attribute IDs and monitored items.
            if (AttributeIdList.Count != 0)
            {
                // Attribute IDs were given, so the default repeat of 10 no longer applies.
                useDefaultRepeat = false;
                // Captured in a separate local because the lambda must see the previous sequence,
                // not the reassigned variable.
                var sequence = argumentsSequence;
                // One item per attribute ID; State gets the ID prepended, so items stay
                // distinguishable.
                argumentsSequence = AttributeIdList.SelectMany(id => sequence.Select(arguments =>
                {
                    UAMonitoredItemArguments newArguments = SetState(arguments, id);
                    newArguments.AttributeId = id;
                    return newArguments;
                }));
            }

            // Without parameterization, generate repetition of monitored items according to the repeat count.
            int repeat = Repeat;
            // Repeat -1 means none given; with no attribute IDs either, it defaults to 10 items.
            if ((repeat == -1) && useDefaultRepeat)
                repeat = DefaultRepeat;

            // With attribute IDs and no repeat, items are not repeated. E.g. 3 IDs and repeat 2
            // give 6 items, State (i, id).
            if (repeat != -1)
            {
                // Same capture reason as above: the query must read the earlier sequence.
                var sequence = argumentsSequence;
                argumentsSequence = from i in Enumerable.Range(0, repeat)
                                    from arguments in sequence
                                    select SetState(arguments, i);
            }

            // Execute the command...
            ExecuteSubscribeMultipleCommand(subscribeCommand, subscribeCommand.Client, argumentsSequence.ToArray());
            return true;
        }

        /// <summary>
        /// Logs the count, subscribes all items in one call with the shared callback, logs up to 5
        /// handles and returns them for the later unsubscribe.
        /// </summary>
        protected virtual int[] SubscribeMultiple(IEasyUAClient client, UAMonitoredItemArguments[] argumentsArray)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresAllNotNull(argumentsArray, nameof(argumentsArray));

            // For demo purposes:
            GenericInteraction.Information(ServiceProvider, "Subscribing multiple (total ", argumentsArray.Length.ToString(), ")...");

            // Get sequence of easy arguments
            var easyArgumentsSeq = from arguments in argumentsArray
                                   select new EasyUAMonitoredItemArguments(arguments)
                                   {
                                       // Each item gets the callback, so notifications feed both
                                       // the aggregation and the event output.
                                       DataChangeCallback = ClientOnDataChangeNotification,
                                   };

            // Subscribe multiple
            var handleArray = client.SubscribeMultipleMonitoredItems(easyArgumentsSeq.ToArray());

            // Logging
            GenericInteraction.Information(ServiceProvider, "Monitored item handles: ",
                handleArray.ToString(formatProvider: null, ArrayFormattingParameters.LimitedTo5));

            return handleArray;
        }

        /// <summary>
        /// Stops event output first, then logs under the interaction lock, then unsubscribes all
        /// handles at once.
        /// </summary>
        protected virtual void UnsubscribeMultiple(IEasyUAClient client, int[] handleArray)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(handleArray, nameof(handleArray));

            // Suppressed before unsubscribing so notifications arriving during teardown are not
            // printed after the message.
            SuppressEventOutput();

            // Force the remaining data change notifications to appear before the following console messages
            lock (InteractionProvider)
            {
                // Logging
                GenericInteraction.Information(ServiceProvider, "Unsubscribing multiple (", handleArray.Length.ToString(), ")...");
            }

            // Called after the message so the message is the last output of the subscribed phase.
            client.UnsubscribeMultipleMonitoredItems(handleArray);
        }

        /// <summary>
        /// Handler for every monitored item: feeds the parent's aggregation pad, then records the
        /// event for output.
        /// </summary>
        private void ClientOnDataChangeNotification(object sender, EasyUADataChangeNotificationEventArgs eventArgs)
        {
            Check.RequiresNotNull(sender, nameof(sender));
            Check.RequiresNotNull(eventArgs, nameof(eventArgs));

            // The cast is guaranteed to succeed (because we call AddToParent with the appropriate command).
            SubscribeCommand subscribeCommand = (SubscribeCommand)ParentCommand;
            Check.AssertNotNull(subscribeCommand);

            // Aggregation goes through the parent, which owns the pad started in SubscribeProlog.
            subscribeCommand.AggregateDataChangeNotification(eventArgs);

            AddEvent(DataChangeNotificationEventInfo, sender, eventArgs);
        }

        /// <summary>
        /// Measures elapsed milliseconds around the synchronous run and passes them to the parent's
        /// epilog for the aggregate report.
        /// </summary>
        private void ExecuteSubscribeMultipleCommand(SubscribeCommand subscribeCommand, IEasyUAClient client, UAMonitoredItemArguments[] argumentsArray)
        {
            Check.RequiresNotNull(subscribeCommand, nameof(subscribeCommand));
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresAllNotNull(argumentsArray, nameof(argumentsArray));

            long startTicks = OpcLabs.BaseLib.Timing.SystemTiming.Instance.GetTickCount64();

            // Prolog for beginning aggregations etc.
            subscribeCommand.SubscribeProlog();

            // Execute
            ExecuteSynchronously(
                () => SubscribeMultiple(client, argumentsArray), // Initiate operation
                handleArray => UnsubscribeMultiple(client, handleArray));  // Cancel (stop)

            // Elapsed ticks cover subscribe, waiting and unsubscribe; elapsed time is never
            // negative on a monotonic tick count, which SubscribeEpilog requires.
            long endTicks = OpcLabs.BaseLib.Timing.SystemTiming.Instance.GetTickCount64();
            long ticksElapsed = endTicks - startTicks;

            // Epilog for ending aggregations etc.
            subscribeCommand.SubscribeEpilog(ticksElapsed);
        }

        /// <summary>
        /// Adds the wait subcommand, used to stop the subscription.
        /// </summary>
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            WaitCommand.AddToParent(this);
        }

        /// <summary>
        /// Returns a copy whose State is the given value prepended to the existing list; the input
        /// is not changed. Assumes State is already a FunctionalList, as set in ExecuteCommand.
        /// </summary>
        internal static UAMonitoredItemArguments SetState(UAMonitoredItemArguments arguments, object state)
        {
            Check.AssertNotNull(arguments);

            UAMonitoredItemArguments newArguments = new UAMonitoredItemArguments(arguments);
            newArguments.State = FunctionalList.Construct<object>(state, (FunctionalList<object>)arguments.State);
            return newArguments;
        }
    }
}
