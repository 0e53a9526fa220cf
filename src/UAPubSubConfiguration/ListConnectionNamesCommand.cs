using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Collections.Specialized;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub.Configuration;

namespace OpcCmd.Commands.UAPubSubConfiguration
{
    /// <summary>
    /// Lists every connection name in the configuration; it takes no arguments, so VoidObject
    /// stands in for the argument type.
    /// </summary>
    internal class ListConnectionNamesCommand : ArgumentsActionCommand<VoidObject>
    {
        public ListConnectionNamesCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, null,
                () => VoidObject.Instance)
        {
            application.Description = "List names of the PubSub connections in the configuration";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("listConnectionNames|lcn", app => { new ListConnectionNamesCommand(app, parentCommand); });
        }

        protected override bool ExecuteCommand()
        {
            // The parent must be a TargetObjectCommand over IUAReadOnlyPubSubConfiguration, or
            // this cast throws.
            ListConnectionNames(((TargetObjectCommand<IUAReadOnlyPubSubConfiguration>) ParentCommand).Target);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            // Only the repeat subcommand is registered, because there are no arguments to declare.
            RepeatCommand.AddToParent(this);
        }

        private void ListConnectionNames(IUAReadOnlyPubSubConfiguration pubSubConfiguration)
        {
            Check.RequiresNotNull(pubSubConfiguration, nameof(pubSubConfiguration));

            StringCollection connectionNames = null;
            // When TryOperation fails, the method returns without setting a result.
            if (!TryOperation("Listing connection names...",
                () => { connectionNames = pubSubConfiguration.ListConnectionNames(); }))
                return;
            SetResultObject(connectionNames);
        }
    }
}
