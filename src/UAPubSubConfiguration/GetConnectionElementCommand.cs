using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub.Configuration;
using OpcLabs.EasyOpc.UA.PubSub.Configuration.Extensions;

namespace OpcCmd.Commands.UAPubSubConfiguration
{
    /// <summary>
    /// Gets the element of one PubSub connection, chosen by name, from the parent's configuration.
    /// </summary>
    internal class GetConnectionElementCommand : ArgumentsActionCommand<string>
    {
        public GetConnectionElementCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, null, () => string.Empty)
        {
            application.Description = "Get the given connection element";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("getConnectionElement|gce", app => { new GetConnectionElementCommand(app, parentCommand); });
        }

        protected override bool ExecuteCommand()
        {
            // Relies on the parent being a TargetObjectCommand over
            // IUAReadOnlyPubSubConfiguration; a different parent fails at this cast.
            GetConnectionElement(((TargetObjectCommand<IUAReadOnlyPubSubConfiguration>) ParentCommand).Target, CurrentArguments);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            AddArgument("connectionName", "Name of the PubSub connection",
                (_, argument) => CurrentArguments = argument.ValueNotNull());
            RepeatCommand.AddToParent(this);
        }

        private void GetConnectionElement(IUAReadOnlyPubSubConfiguration pubSubConfiguration,
            string pubSubConnectionName)
        {
            Check.RequiresNotNull(pubSubConfiguration, nameof(pubSubConfiguration));
            Check.RequiresNotNull(pubSubConnectionName, nameof(pubSubConnectionName));

            UAPubSubConnectionElement pubSubConnectionElement = null;
            // When the lookup fails inside TryOperation, the method returns and leaves no result
            // object set.
            if (!TryOperation("Getting connection element...",
                () => { pubSubConnectionElement = pubSubConfiguration.GetConnectionElement(pubSubConnectionName); }))
                return;
            SetResultObject(pubSubConnectionElement);
        }
    }
}
