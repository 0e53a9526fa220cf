using System.Collections.Generic;
using System.Linq;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Collections;
using OpcLabs.BaseLib.Collections.Generic;
using OpcLabs.BaseLib.Collections.Generic.Internal;
using OpcLabs.BaseLib.Collections.Generic.Utilities;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.Extensions;
using OpcLabs.EasyOpc.UA.OperationModel;

namespace OpcCmd.Commands.UAClient.WaitForValue
{
    /// <summary>
    /// Subcommand of waitForValue that waits for many monitored items in one call, built from the
    /// parent's arguments multiplied by attribute IDs and repeats.
    /// </summary>
    internal class MultipleCommand : UAClientMultipleCommandBase
    {
        public MultipleCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(application, parentCommand)
        {
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("multiple",
                app => { new MultipleCommand(app, parentCommand); });
        }

        protected override bool ExecuteCommand()
        {
            // Only ever registered under WaitForValueCommand, so this cast holds.
            WaitForValueCommand parentCommand = (WaitForValueCommand) ParentCommand;
            Check.AssertNotNull(parentCommand);

            // A default of ten repeats applies only when no attribute IDs are given.
            bool useDefaultRepeat = true;

            // Each generated item carries a state list; it starts empty so every later SetState can
            // prepend to it.
            UAMonitoredItemArguments baseArguments = new UAMonitoredItemArguments(parentCommand.Arguments)
            {
                State = FunctionalList.Empty<object>()
            };
            IEnumerable<UAMonitoredItemArguments> argumentsSequence = baseArguments.One();

            // Attribute IDs form the outer loop: two IDs and one base item give two items, each
            // with its ID in State.
            if (AttributeIdList.Count != 0)
            {
                useDefaultRepeat = false;
                // The lambda captures a copy, because argumentsSequence is reassigned and a lazy
                // query reading it would refer to itself.
                IEnumerable<UAMonitoredItemArguments> sequence = argumentsSequence;
                argumentsSequence = AttributeIdList.SelectMany(id => sequence.Select(
                    (UAMonitoredItemArguments arguments) =>
                    {
                        UAMonitoredItemArguments copy = SetState(arguments, id);
                        copy.AttributeId = id;
                        return copy;
                    }));
            }

            // Repeat of -1 means no repeat option was given.
            int repeat = Repeat;
            if ((repeat == -1) && useDefaultRepeat)
                repeat = DefaultRepeat;

            // Each repeat index wraps the whole current sequence: two IDs and repeat 3 give six
            // items, with State holding the index before the ID.
            if (repeat != -1)
            {
                IEnumerable<UAMonitoredItemArguments> sequence = argumentsSequence;
                // A repeat of zero yields an empty array.
                argumentsSequence = Enumerable.Range(0, repeat)
                    .SelectMany(i => sequence.Select(
                        (UAMonitoredItemArguments arguments) => SetState(arguments, i)));
            }

            // Materialized once so the count in the progress message matches what is sent.
            ExecuteWaitForValue(parentCommand.Client, argumentsSequence.ToArray(), parentCommand.Timeout);

            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            
            RepeatCommand.AddToParent(this);
        }

        /// <summary>
        /// On failure TryOperation reports it and no result object is set.
        /// </summary>
        private void ExecuteWaitForValue(IEasyUAClient client, UAMonitoredItemArguments[] argumentsArray, int millisecondsTimeout)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresAllNotNull(argumentsArray, nameof(argumentsArray));

            ValueResult[] resultArray = null;
            if (!TryOperation(new[] {"Waiting for multiple values (total ", argumentsArray.Length.ToString(), ")..."},
                () =>
                {
                    resultArray = client.WaitForMultipleValues(argumentsArray, millisecondsTimeout);
                }))
            {
                return;
            }

            SetResultObject(resultArray);
        }

        /// <summary>
        /// Returns a new copy whose State is the given value prepended to the source's state list;
        /// the source is left unchanged.
        /// </summary>
        internal static UAMonitoredItemArguments SetState(UAMonitoredItemArguments arguments, object state)
        {
            // State must already be a FunctionalList<object>, or the cast below throws.
            Check.AssertNotNull(arguments);
            
            return new UAMonitoredItemArguments(arguments)
            {
                State = FunctionalList.Construct(state, (FunctionalList<object>) arguments.State)
            };
        }
    }
}
