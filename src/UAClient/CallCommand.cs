using System.Linq;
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
    // Class CallCommand
    //**********************

    /// <summary>
    /// Command to call a method on a node of OPC UA server's address space.
    /// </summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    internal class CallCommand : ArgumentsActionCommand<UACallArguments>
    {
        /// <summary>
        /// Basic usage example.
        /// </summary>
        public const string BasicUsageExample =
            "//uaserver.testbed.example:51210/UA/SampleServer nsu=http://test.org/UA/Data/;i=10755 nsu=http://test.org/UA/Data/;i=10756 [Boolean]False [SByte]1 [Byte]2 [Int16]3 [UInt16]4 [Int32]5 [UInt32]6 [Int64]7 [UInt64]8 [Float]9 [Double]10";

        //--------------------------------------------------------------------------------
        // Construction
        //--------------------------------------------------------------------------------

        /// <summary>
        /// Initializes a new instance of the <see cref="CallCommand"/> instance.
        /// </summary>
        /// <param name="application">Command line application.</param>
        /// <param name="parentCommand">Parent command.</param>
        public CallCommand(CommandLineApplication application, [NotNull] CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application), parentCommand, -1, () => new UACallArguments())
        {
            application.Description = "Call a method, with input/output arguments";
        }

        //--------------------------------------------------------------------------------
        // Embedding
        //--------------------------------------------------------------------------------

        /// <summary>
        /// Adds this command to the specified parent command.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            // Command
            parentCommand.AddCommand("call|c", app => new CallCommand(app, parentCommand));
        }

        /// <summary>
        /// Executes this command.
        /// </summary>
        protected override bool ExecuteCommand()
        {
            // Call
            Call(((UAClientCommand)ParentCommand).Target, CurrentArguments);

            // Done
            return true;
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

            // MethodNodeDescriptor
            AddArgument("uaMethodNodeDescriptor", "Method node descriptor", (_, argument) => CurrentArguments.MethodNodeDescriptor = new UANodeDescriptor(argument.ValueNotNull()));

            // InputArguments
            AddArgument("inputArguments", "Input arguments", true,
                (_, argument) => CurrentArguments.InputArguments = argument.Values.Select(s => UAUtilities
                    .ParseVariant(s, !ProgramOptions.CaseSensitive, ProgramOptions.Abbreviations)).ToArray());

            // MethodNodeStandardName option
            AddOption("--MethodNodeStandardName|-mnsn <name>", "Method node standard name",
                (_, option) => CurrentArguments.MethodNodeDescriptor.NodeId.StandardName = option.ValueNotNull());

            // Repeat
            RepeatCommand.AddToParent(this);

            // Usage example
            AddUsageExample(BasicUsageExample);
        }

        /// <summary>
        /// Calls the specified call arguments.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="callArguments">The call arguments.</param>
        protected virtual void Call([NotNull] IEasyUAClient client, [NotNull] UACallArguments callArguments)
        {
            // callArguments is not null-checked here, unlike in the Browse and Write commands.
            Check.RequiresNotNull(client, nameof(client));

            // Call
            object[] outputArguments = null;
            // If the call fails, TryOperation reports it and no result is set. On success the
            // output arguments array is published in the order the server returned it.
            if (!TryOperation("Calling method...", () =>
            {
                outputArguments = client.CallMethod(callArguments);
            }))
                return;
            // Done
            SetResultObject(outputArguments);
        }
    }
}
