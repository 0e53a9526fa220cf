using System;
using System.Linq;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc;
using OpcLabs.EasyOpc.DataAccess;
using OpcLabs.EasyOpc.DataAccess.Extensions;
using OpcLabs.EasyOpc.DataAccess.OperationModel;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Collections.Generic.Internal;
using OpcLabs.BaseLib.Collections.Generic.Utilities;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.OperationModel;

namespace OpcCmd.Commands.DAClient.WaitForItemValue
{
    #region Classes

    /// <summary>
    /// Implements a command that waits for item values of multiple items using the <see cref="EasyDAClient"/>.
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

        #region Nonpublic Methods

        /// <inheritdoc/>
        protected override bool ExecuteCommand()
        {
            // The cast fails if this command is registered under a parent other than
            // WaitForItemValueCommand, whose arguments and timeout are used below.
            var waitForItemCommand = (WaitForItemValueCommand) ParentCommand;
            Check.AssertNotNull(waitForItemCommand);

            // Create the initial sequence
            var itemGroupArgumentsSequence = EnumerableUtilities.One(
                new DAItemGroupArguments(waitForItemCommand.Arguments) { State = FunctionalList.Empty<object>() });

            // Possibly repeat this sequence of commands multiple times
            var repeat = Repeat;
            // Without a repeat option the batch holds 10 copies of the parent arguments; since -1
            // is replaced first, the next test always passes.
            if (repeat == -1)
                repeat = DefaultRepeat;
            if (repeat != -1)
            {
                var sequence = itemGroupArgumentsSequence;
                // Each copy gets its index pushed onto the State list, so with repeat 3 the States
                // are [0], [1] and [2] and results can be told apart.
                itemGroupArgumentsSequence = Enumerable.Range(0, repeat).SelectMany(
                    (i) => sequence.Select(
                        (arguments) => Create(arguments, i)));
            }

            // Execute!
            ExecuteWaitForMultipleItemValues(waitForItemCommand.Client, itemGroupArgumentsSequence.ToArray(),
                waitForItemCommand.Timeout);

            // Success
            return true;
        }

        /// <inheritdoc/>
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // The repeat option must be registered for Repeat to be anything other than -1.
            RepeatCommand.AddToParent(this); // "repeat"
        }

        private void ExecuteWaitForMultipleItemValues(IEasyDAClient client,
            DAItemGroupArguments[] argumentsArray, int millisecondsTimeout)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresAllNotNull(argumentsArray, nameof(argumentsArray));

            ValueResult[] resultArray = null;

            // The result is set only when the wait succeeds; on failure resultArray stays null and
            // nothing is published.
            if (TryOperation(
                new[] { "Waiting for multiple item values (total ", argumentsArray.Length.ToString(), @")..." }, () =>
                    {
                        resultArray = client.WaitForMultipleItemValues(argumentsArray, millisecondsTimeout);
                    }))
                SetResultObject(resultArray);
        }

        private static DAItemGroupArguments Create(DAItemGroupArguments arguments, object state)
        {
            Check.AssertNotNull(arguments);

            var result = new DAItemGroupArguments(arguments);
            // The cast requires the State of the incoming arguments to be a FunctionalList, which
            // ExecuteCommand ensures by starting from an empty list.
            result.State = FunctionalList.Construct(state, (FunctionalList<object>) arguments.State);
            return result;
        }

        #endregion
    }

    #endregion
}
