using System;
using System.Linq;
using System.Reflection;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc;
using OpcLabs.EasyOpc.DataAccess;
using OpcLabs.EasyOpc.DataAccess.OperationModel;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Collections.Generic.Internal;
using OpcLabs.BaseLib.Collections.Generic.Utilities;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Extensions.Internal;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.BaseLib.Internal;
using OpcLabs.BaseLib.OperationModel;

namespace OpcCmd.Commands.DAClient.SubscribeItem
{
    #region Classes

    /// <summary>
    /// Implements a command that subscribes to multiple items using the <see cref="EasyDAClient"/>.
    /// </summary>
    internal class MultipleCommand : MultipleCommandBase
    {
        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="parentCommand"></param>
        public MultipleCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(application, parentCommand)
        { }

        #endregion

        #region Public Types Methods

        /// <summary>
        /// Adds this command into a command parent.
        /// </summary>
        /// <param name="parentCommand">The parent command to add this command to.</param>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("multiple",
                app => { new MultipleCommand(app, parentCommand); });
        }

        #endregion

        #region Nonpublic Types and Fields

        /// <summary>
        /// Looked up once and passed to AddEvent so that every reported change is tagged as coming
        /// from ItemChanged.
        /// </summary>
        private static readonly EventInfo ItemChangedEventInfo =
            typeof(IEasyDAClient).GetEvent(nameof(IEasyDAClient.ItemChanged));

        #endregion

        #region Nonpublic Methods

        /// <inheritdoc/>
        protected override bool ExecuteCommand()
        {
            // The cast fails unless this command sits under SubscribeItemCommand, which provides
            // the arguments and the client.
            var subscribeItemCommand = (SubscribeItemCommand) ParentCommand;
            Check.AssertNotNull(subscribeItemCommand);

            // Create the initial sequence
            var itemGroupArgumentsSequence = EnumerableUtilities.One(
                new DAItemGroupArguments(subscribeItemCommand.Arguments) { State = FunctionalList.Empty<object>() });

            // Possibly repeat this sequence of commands multiple times
            var repeat = Repeat;
            // Without a repeat option, 10 subscriptions are made; since -1 is replaced first, the
            // next test always passes.
            if (repeat == -1)
                repeat = DefaultRepeat;
            if (repeat != -1)
            {
                var sequence = itemGroupArgumentsSequence;
                // With repeat 4 the States are [0] through [3], so the events of otherwise
                // identical subscriptions can be told apart.
                itemGroupArgumentsSequence = Enumerable.Range(0, repeat).SelectMany(
                    (i) => sequence.Select(
                        (arguments) => Create(arguments, i)));
            }

            // Execute!
            ExecuteSubscribeMultipleItems(subscribeItemCommand.Client, itemGroupArgumentsSequence.ToArray());

            // Success
            return true;
        }

        /// <inheritdoc/>
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            WaitCommand.AddToParent(this); // "wait"
        }

        /// <summary>
        /// Subscribes multiple items.
        /// </summary>
        protected virtual int[] SubscribeMultipleItems(IEasyDAClient client,
            DAItemGroupArguments[] argumentsArray)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresAllNotNull(argumentsArray, nameof(argumentsArray));

            GenericInteraction.Information(ServiceProvider,
                "Subscribing multiple items (total ", argumentsArray.Length.ToString(), ")...");

            // The handles come back in the order of argumentsArray and are later passed whole to
            // UnsubscribeMultipleItems.
            int[] resultArray = client.SubscribeMultipleItems(argumentsArray, ClientOnItemChanged);

            GenericInteraction.Information(ServiceProvider,
                "Item handles: ", resultArray.ToString(null, ArrayFormattingParameters.LimitedTo5));

            return resultArray;
        }

        /// <summary>
        /// Unsubscribes multiple items.
        /// </summary>
        protected virtual void UnsubscribeMultipleItems(IEasyDAClient client, int[] handleArray)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(handleArray, nameof(handleArray));

            // Event output is muted before unsubscribing so that late notifications do not mix
            // with the closing messages.
            SuppressEventOutput();

            // The lock on InteractionProvider keeps this message from interleaving with event
            // output written from notification threads.
            lock (InteractionProvider)
                GenericInteraction.Information(ServiceProvider,
                    "Unsubscribing multiple items (", handleArray.Length.ToString(), ")...");
            client.UnsubscribeMultipleItems(handleArray);
        }

        private void ClientOnItemChanged(object sender, EasyDAItemChangedEventArgs eventArgs)
        {
            #region Contract

            Check.RequiresNotNull(sender, nameof(sender));
            Check.RequiresNotNull(eventArgs, nameof(eventArgs));

            #endregion

            AddEvent(ItemChangedEventInfo, sender, eventArgs);
        }

        private void ExecuteSubscribeMultipleItems(IEasyDAClient client,
            DAItemGroupArguments[] argumentsArray)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresAllNotNull(argumentsArray, nameof(argumentsArray));

            // The handles returned by the subscribe step go straight into the unsubscribe step, so
            // every item subscribed here is also released here.
            ExecuteSynchronously(
                () => SubscribeMultipleItems(client, argumentsArray),
                (handleArray) => UnsubscribeMultipleItems(client, handleArray));
        }

        private static DAItemGroupArguments Create(DAItemGroupArguments arguments, object state)
        {
            Check.AssertNotNull(arguments);

            var result = new DAItemGroupArguments(arguments);
            // The cast requires the incoming State to be a FunctionalList; ExecuteCommand starts
            // every copy with an empty one.
            result.State = FunctionalList.Construct(state, (FunctionalList<object>) arguments.State);
            return result;
        }

        #endregion
    }

    #endregion
}
