using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub.Configuration;
using OpcLabs.EasyOpc.UA.PubSub.Configuration.Extensions;

namespace OpcCmd.Commands.UAPubSubConfiguration
{
    /// <summary>
    /// Command that fetches one writer group element identified by connection name and writer group
    /// name.
    /// </summary>
    internal class GetWriterGroupElementCommand : ArgumentsActionCommand<string[]>
    {
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand(
                "getWriterGroupElement|gwge",
                app =>
                {
                    new GetWriterGroupElementCommand(app, parentCommand);
                });
        }

        /// <summary>
        /// Two-slot array, empty strings by default; slot 0 is the connection name and slot 1 the
        /// writer group name.
        /// </summary>
        public GetWriterGroupElementCommand(CommandLineApplication application, CommandBase parentCommand) : base(application: Check.PassThroughNonNull(application, nameof(application)), parentCommand: parentCommand, interactiveUsage: -1, createArgumentsFunction: () => new[] { "", "" })
        {
            application.Description = "Get the given writer group element.";
        }

        protected override bool ExecuteCommand()
        {
            // The indexes must match the order in which arguments are added in Reset.
            GetWriterGroupElement(pubSubConfiguration: ((TargetObjectCommand<IUAReadOnlyPubSubConfiguration>)ParentCommand).Target, CurrentArguments[0], CurrentArguments[1]);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            AddArgument(name: "connectionName", description: "Name of the PubSub connection",
                evaluateFunction: (_, argument) => { CurrentArguments[0] = argument.ValueNotNull();});
            AddArgument(name: "writerGroupName", description: "Name of the writer group",
                evaluateFunction: (_, argument) => { CurrentArguments[1] = argument.ValueNotNull();});
            RepeatCommand.AddToParent(this);
        }

        private void GetWriterGroupElement(IUAReadOnlyPubSubConfiguration pubSubConfiguration, string? pubSubConnectionName, string writerGroupName)
        {
            Check.RequiresNotNull(pubSubConfiguration, nameof(pubSubConfiguration));
            // Empty-string defaults pass these null checks, so an omitted argument reaches the
            // lookup as an empty name.
            Check.RequiresNotNull(pubSubConnectionName, nameof(pubSubConnectionName));
            Check.RequiresNotNull(writerGroupName, nameof(writerGroupName));

            UAWriterGroupElement? writerGroupElement = null;
            if (!TryOperation("Getting writer group element...", () =>
            {
                writerGroupElement = pubSubConfiguration.GetWriterGroupElement(pubSubConnectionName, writerGroupName);
            })) return;
            // Set only after the lookup succeeded inside TryOperation.
            SetResultObject(writerGroupElement!);
        }
    }
}
