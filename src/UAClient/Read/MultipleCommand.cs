using System;
using System.Linq;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Collections.Generic.Internal;
using OpcLabs.BaseLib.Collections.Generic.Utilities;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.OperationModel;

namespace OpcCmd.Commands.UAClient.Read
{
    /// <summary>
    /// Subcommand "multiple" of read: expands the parent's read arguments by attribute IDs and
    /// repeat count and reads all in one call.
    /// </summary>
    internal class MultipleCommand : UAClientMultipleCommandBase
    {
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
            ReadCommand readCommand = (ReadCommand)ParentCommand;
            Check.AssertNotNull(readCommand);

            // Arguments...
            var useDefaultRepeat = true;

            // Copy so the parent's arguments are not changed; State starts empty for SetState to
            // prepend to.
            UAReadArguments baseArguments = new UAReadArguments(readCommand.Arguments);
            baseArguments.State = FunctionalList.Empty<object>();

            var argumentsSequence = new[]{ baseArguments }.AsEnumerable();

            // Without parameterization, generate Cartesian product of attribute IDs and read arguments.
            if (AttributeIdList.Count != 0)
            {
                // Attribute IDs were given, so the default repeat of 10 no longer applies.
                useDefaultRepeat = false;
                // Captured separately so the lambda reads the earlier sequence, not the reassigned
                // one.
                var sequence = argumentsSequence;
                argumentsSequence = AttributeIdList.SelectMany(id => sequence.Select(arguments =>
                {
                    UAReadArguments newArguments = SetState(arguments, id);
                    newArguments.AttributeId = id;
                    return newArguments;
                }));
            }

            // Without parameterization, generate repetition of read arguments according to the repeat count.
            int repeat = Repeat;
            // Repeat -1 means unset; without attribute IDs it defaults to 10 reads.
            if ((repeat == -1) && useDefaultRepeat)
                repeat = DefaultRepeat;

            // E.g. 2 IDs and repeat 3 give 6 reads, State (i, id).
            if (repeat != -1)
            {
                var sequence = argumentsSequence;
                argumentsSequence = from i in Enumerable.Range(0, repeat)
                                    from arguments in sequence
                                    select SetState(arguments, i);
            }

            // Execute the command...
            ExecuteReadMultipleItems(readCommand.Client, argumentsSequence.ToArray(), readCommand.ValueOnly);
            return true;
        }

        private void ExecuteReadMultipleItems(IEasyUAClient client, UAReadArguments[] argumentsArray,
            bool valueOnly)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresAllNotNull(argumentsArray, nameof(argumentsArray));

            // Value-only reads return ValueResult; otherwise results include quality and
            // timestamps.
            if (valueOnly)
            {
                // Get only values
                ValueResult[] resultArray = null;
                // On failure TryOperation returns false and no result is set.
                if (!TryOperation(new[] {"Reading multiple values (total ", argumentsArray.Length.ToString(), ")..."},
                    () => { resultArray = client.ReadMultipleValues(argumentsArray); }))
                    return;
                SetResultObject(resultArray);
            }
            else
            {
                // Get attribute data including quality and timestamps
                UAAttributeDataResult[] resultArray = null;
                if (!TryOperation(new[] {"Reading multiple (total ", argumentsArray.Length.ToString(), ")..."},
                    () => { resultArray = client.ReadMultiple(argumentsArray); }))
                    return;
                SetResultObject(resultArray);
            }
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            // Adds the repeat subcommand to this one.
            RepeatCommand.AddToParent(this);
        }

        /// <summary>
        /// Copies the arguments and prepends state to the existing State list; assumes State is a
        /// FunctionalList as set in ExecuteCommand.
        /// </summary>
        internal static UAReadArguments SetState(UAReadArguments arguments, object state)
        {
            Check.AssertNotNull(arguments);

            UAReadArguments newArguments = new UAReadArguments(arguments);
            newArguments.State = FunctionalList.Construct<object>(state, (FunctionalList<object>)arguments.State);
            return newArguments;
        }

    }
}
