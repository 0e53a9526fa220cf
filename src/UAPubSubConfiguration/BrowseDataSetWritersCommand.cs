using System.Collections.ObjectModel;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub.Configuration;
using OpcLabs.EasyOpc.UA.PubSub.Configuration.Extensions;

namespace OpcCmd.Commands.UAPubSubConfiguration
{
    /// <summary>
    /// Command that lists dataset writer elements under a given connection and writer group, keyed
    /// by string.
    /// </summary>
    internal class BrowseDataSetWritersCommand : ArgumentsActionCommand<string[]>
    {
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand(
                "browseDataSetWriters|bdsw",
                app =>
                {
                    new BrowseDataSetWritersCommand(app, parentCommand);
                });
        }

        /// <summary>
        /// Two-slot array, empty strings by default; slot 0 is the connection name and slot 1 the
        /// writer group name.
        /// </summary>
        public BrowseDataSetWritersCommand(CommandLineApplication application, CommandBase parentCommand) : base(application: Check.PassThroughNonNull(application, nameof(application)), parentCommand: parentCommand, interactiveUsage: -1, createArgumentsFunction: () => new[] {"",""})
        {
            application.Description = "Browse dataset writers on the specified connection and writer group";
        }

        protected override bool ExecuteCommand()
        {
            // Indexes 0 and 1 must match the argument order established in Reset.
            BrowseDataSetWriters(pubSubConfiguration: ((TargetObjectCommand<IUAReadOnlyPubSubConfiguration>)ParentCommand).Target, CurrentArguments[0], CurrentArguments[1]);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Argument order decides the array slot, so reordering these lines swaps connection
            // and writer group.
            AddArgument(name: "connectionName", description: "Name of the PubSub connection",
                evaluateFunction: (_, argument) => { CurrentArguments[0] = argument.ValueNotNull();});
            AddArgument(name: "writerGroupName", description: "Name of the writer group",
                evaluateFunction: (_, argument) => { CurrentArguments[1] = argument.ValueNotNull();});
            RepeatCommand.AddToParent(this);
        }

        private void BrowseDataSetWriters(IUAReadOnlyPubSubConfiguration pubSubConfiguration, string? pubSubConnectionName, string writerGroupName)
        {
            Check.RequiresNotNull(pubSubConfiguration, nameof(pubSubConfiguration));
            // Empty-string defaults pass these null checks, so an omitted argument reaches the
            // browse as an empty name.
            Check.RequiresNotNull(pubSubConnectionName, nameof(pubSubConnectionName));
            Check.RequiresNotNull(writerGroupName, nameof(writerGroupName));

            KeyedCollection<string, UADataSetWriterElement>? dataSetWriterElements = null;
            if (!TryOperation("Browsing write groups...",
                () =>
                {
                    dataSetWriterElements = pubSubConfiguration.BrowseDataSetWriters(pubSubConnectionName, writerGroupName);
                })) return;
            // Set only after the browse succeeded inside TryOperation.
            SetResultObject(dataSetWriterElements!);
        }
    }
}
