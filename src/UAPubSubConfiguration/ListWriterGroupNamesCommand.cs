using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Collections.Specialized;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub.Configuration;

namespace OpcCmd.Commands.UAPubSubConfiguration
{
    /// <summary>
    /// Lists the writer group names under one named PubSub connection in the parent's
    /// configuration.
    /// </summary>
    internal class ListWriterGroupNamesCommand : ArgumentsActionCommand<string>
    {
        public ListWriterGroupNamesCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1, () => string.Empty)
        {
            application.Description = "List names of the writer groups in the configuration";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("listWriterGroupNames|lwgn", app => { new ListWriterGroupNamesCommand(app, parentCommand); });
        }

        protected override bool ExecuteCommand()
        {
            // Works only under a parent that is a TargetObjectCommand over a read-only PubSub
            // configuration, since the cast throws otherwise.
            ListWriterGroupNames(((TargetObjectCommand<IUAReadOnlyPubSubConfiguration>) ParentCommand).Target, CurrentArguments);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            AddArgument("connectionName", "Name of the PubSub connection",
                (_, argument) => CurrentArguments = argument.ValueNotNull());
            RepeatCommand.AddToParent(this);
        }

        private void ListWriterGroupNames(IUAReadOnlyPubSubConfiguration pubSubConfiguration,
            string pubSubConnectionName)
        {
            Check.RequiresNotNull(pubSubConfiguration, nameof(pubSubConfiguration));
            Check.RequiresNotNull(pubSubConnectionName, nameof(pubSubConnectionName));

            StringCollection writerGroupNames = null;
            // When the listing fails, the early return leaves the result object unset rather than
            // setting an empty collection.
            if (!TryOperation("Listing writer group names...",
                () => { writerGroupNames = pubSubConfiguration.ListWriterGroupNames(pubSubConnectionName); }))
                return;
            SetResultObject(writerGroupNames);
        }
    }
}
