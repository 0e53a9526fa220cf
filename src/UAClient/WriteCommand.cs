using System;
using JetBrains.Annotations;
using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.OperationModel;
using OpcLabs.CommandLine;
using OpcLabs.EasyOpc.UA.Extensions;
using OpcLabs.EasyOpc.UA.Parsing;

namespace OpcCmd.Commands.UAClient
{
    //**********************
    // Class WriteCommand
    //**********************

    /// <summary>
    /// Command to physically write value(s) into node(s) in UA server's address space.
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    internal class WriteCommand : ArgumentsActionCommand<UAWriteValueArguments>
    {
        /// <summary>
        /// Basic usage example.
        /// </summary>
        public const string BasicUsageExample = "//uaserver.testbed.example:51210/UA/SampleServer nsu=http://test.org/UA/Data/;i=10221 [Int32]3141";

        //--------------------------------------------------------------------------------
        // Construction
        //--------------------------------------------------------------------------------

        /// <summary>
        /// Initializes a new instance of the <see cref="WriteCommand"/> instance.
        /// </summary>
        /// <param name="application">Command line application.</param>
        /// <param name="parentCommand">Parent command.</param>
        public WriteCommand(CommandLineApplication application, [NotNull] CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application), parentCommand, -1, () => new UAWriteValueArguments())
        {
            application.Description = "Write value into a node";
        }

        /// <summary>
        /// Adds this command to the specified parent command.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            // Command
            parentCommand.AddCommand("write|w", app => new WriteCommand(app, parentCommand));
        }

        /// <summary>
        /// Executes this command.
        /// </summary>
        protected override bool ExecuteCommand()
        {
            // Write
            Write(((UAClientCommand)ParentCommand).Target, CurrentArguments);

            // Done
            return true;
        }

        /// <summary>
        /// Writes the specified write value arguments.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="writeValueArguments">The write value arguments.</param>
        protected virtual void Write([NotNull] IEasyUAClient client,
            [NotNull] UAWriteValueArguments writeValueArguments)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(writeValueArguments, nameof(writeValueArguments));

            // Write value
            (bool Clamped, bool CompletesAsynchronously) writeValueResult = (false, false);
            if (!TryOperation("Writing...", () =>
            {
                writeValueResult = client.WriteValue(writeValueArguments);
            }))
                return;
            // Done
            SetResultObject(writeValueResult, "(Clamped, CompletesAsynchronously)");
        }

        /// <summary>
        /// Resets the command.
        /// </summary>
        /// <param name="parentCommand">The default parent command.</param>
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Node and endpoint arguments
            this.EndpointDescriptor(() => CurrentArguments.EndpointDescriptor, descriptor => CurrentArguments.EndpointDescriptor = descriptor);
            this.NodeDescriptor(() => CurrentArguments.NodeDescriptor, descriptor => CurrentArguments.NodeDescriptor = descriptor);

            // Value argument
            AddArgument(this.TypedValue().Name, "Value to be written",
                (_, argument) => CurrentArguments.Value = EvaluateObject(argument.ValueNotNull()));

            // Attribute Id
            AddArgument(this.UAAttributeId().Name, $"Attribute Id (default {CurrentArguments.AttributeId})",
                (_, argument) => CurrentArguments.AttributeId = ParseEnum<UAAttributeId>(argument.ValueNotNull()));

            // Index Range List
            AddArgument(this.UAIndexRangeList().Name, "Index range list", (_, argument) =>
                CurrentArguments.IndexRangeList = UAIndexRangeListParser.Standard.Parse(argument.Value));

            // Value Type Code
            AddOption($"--ValueTypeCode|-vtc {this.TypeCode()}", "The type code that should be used when writing the Value attribute",
                (_, option) => CurrentArguments.ValueTypeCode = TypeCode.Empty,
                (_, option) => CurrentArguments.ValueTypeCode = ParseEnum<TypeCode>(option.ValueNotNull()));

            // Repeat
            RepeatCommand.AddToParent(this);

            // Usage example
            AddUsageExample(BasicUsageExample);
            // Here "Value" is the attribute id and "2:4" is the index range, so the three bytes
            // are written into elements 2 through 4 of the array.
            AddUsageExample("//uaserver.testbed.example:51210/UA/SampleServer nsu=http://test.org/UA/Data/;i=10302 [Byte[]]{42,43,44} Value 2:4");
        }
    }
}
