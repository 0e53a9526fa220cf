// ReSharper disable All

using System;
using System.Collections.Generic;
using System.Linq;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Collections.Generic;
using OpcLabs.BaseLib.Collections.Generic.Internal;
using OpcLabs.BaseLib.Collections.Generic.Utilities;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.DataAccess;
using OpcLabs.EasyOpc.DataAccess.OperationModel;
using OpcLabs.EasyOpc.OperationModel;
using JetBrains.Annotations;
// ReSharper enable All

namespace OpcCmd.Commands.DAClient.ReadItem
{
    /// <summary>
    /// Reads multiple items.
    /// </summary>
    [PublicAPI]
    internal class MultipleCommand : MultipleCommandBase
    {
        #region Constructors and Destructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="application">Command line application object.</param>
        /// <param name="parentCommand">Parent command.</param>
        public MultipleCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(application, parentCommand)
        {
        }

        #endregion
        #region Public Class Methods

        /// <summary>
        /// Add an instance of the command to the parent command.
        /// </summary>
        /// <param name="parentCommand">Parent command.</param>
        public static void AddToParent(CommandBase parentCommand)
        {
            // The factory below captures parentCommand, so it is checked here before registration.
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            // Add the command
            parentCommand.AddCommand("multiple", app => new MultipleCommand(app, parentCommand));
        }

        #endregion // Public Class Methods

        #region Public Overrides - ExecuteCommand

        protected override bool ExecuteCommand()
        {
            // Get an easy access to the parent
            ReadItemCommand parentReadItemCommand = (ReadItemCommand)ParentCommand;
            // The cast above throws if the parent is not a ReadItemCommand, so this only guards
            // against a null parent.
            Check.AssertNotNull(parentReadItemCommand);

            // An example element of the sequence
            DAReadItemArguments example = new DAReadItemArguments(parentReadItemCommand.Arguments);
            // The state starts as an empty list so that each repetition can prepend its own index
            // to it.
            example.State = FunctionalList.Empty<object>();

            // Definitive sequence - not modified
            IEnumerable<DAReadItemArguments> definitiveSequence = example.One();

            // Repetitions
            int repetitionCount = Repeat;
            // A Repeat of -1 is treated as 10 repetitions.
            if (repetitionCount == -1)
                repetitionCount = 10;
            if (repetitionCount != -1)
            {
                IEnumerable<DAReadItemArguments> sequence = definitiveSequence;
                // Builds one copy per repetition index, each with the index prepended to its
                // state; with 3 repetitions the states become (0), (1) and (2).
                definitiveSequence = Enumerable.Range(0, repetitionCount).SelectMany(
                    (i) => sequence.Select((arguments) => DefineItemArgumentsState(arguments, i)));
            }

            // Execute
            ExecuteReadMultipleItems(parentReadItemCommand.Client, definitiveSequence.ToArray(),
                parentReadItemCommand.ValueOnly);

            // We are done
            return true;
        }

        #endregion // Public Overrides - ExecuteCommand

        #region Protected Overrides

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            RepeatCommand.AddToParent(this);
        }

        #endregion

        #region Private Method

        /// <summary>
        /// All reads in argumentsArray are issued in a single multiple-item call, and results are
        /// returned in one array.
        /// </summary>
        private void ExecuteReadMultipleItems(IEasyDAClient client, DAReadItemArguments[] argumentsArray,
            bool valueOnly)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresAllNotNull(argumentsArray, nameof(argumentsArray));

            // The valueOnly flag comes from the parent readItem command's --value option.
            if (valueOnly)
            {
                ValueResult[] resultArray = null;
                // If the operation fails, TryOperation returns false and no result object is set.
                if (!TryOperation(
                    $@"Reading multiple item values (total {argumentsArray.Length})...",
                    () => { resultArray = client.ReadMultipleItemValues(argumentsArray); }))
                    return;

                SetResultObject(resultArray);
            }
            else
            {
                DAVtqResult[] resultArray = null;
                if (!TryOperation(
                    $@"Reading multiple items (total {argumentsArray.Length})...",
                    () => { resultArray = client.ReadMultipleItems(argumentsArray); }))
                    return;

                SetResultObject(resultArray);
            }
        }

        #endregion // Private Method

        #region Private Methods

        /// <summary>
        /// Copies the arguments rather than changing them, so the shared example element keeps its
        /// original state.
        /// </summary>
        internal static DAReadItemArguments DefineItemArgumentsState(
            DAReadItemArguments arguments, object state)
        {
            Check.AssertNotNull(arguments);

            DAReadItemArguments itemArguments = new DAReadItemArguments(arguments);
            // Requires the existing State to be a FunctionalList<object>, or the cast throws; the
            // new state is prepended at the front.
            itemArguments.State = FunctionalList.Construct(state, (FunctionalList<object>)arguments.State);
            return itemArguments;
        }

        #endregion
    }
}
