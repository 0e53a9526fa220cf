using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;

// ReSharper disable once CheckNamespace
namespace OpcCmd.Commands.AEClient
{
    /// <summary>Gets specified service, for further operations.</summary>
    internal class GetServiceCommand : CommonCommand
#pragma warning disable CA1001 // Command objects are disposed of when their parent command is disposed of.
#pragma warning restore CA1001
    {
        /// <summary>Constructor.</summary>
        /// <param name="application">Command-line application object.</param>
        /// <param name="parentCommand">Parent command, or null if this is a top-level command.</param>
        public GetServiceCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Always.PassThroughNonNull(application), parentCommand,
                Always.PassThroughNonNull(parentCommand).ServiceProvider,
                creationContext: null, interactiveUsage: 0)
        {
            // The base receives no target object and takes the parent's ServiceProvider, so any
            // service obtained here comes from the parent's provider.
            application.Description = "Get specified service, for further operations";
        }

        /// <summary>Adds a command of this type to a parent command as a subcommand.</summary>
        /// <param name="parentCommand">Parent command to add subcommand to.</param>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand);
            // The subcommand object is created only when the framework builds the
            // "getService"/"gs" command.
            parentCommand.AddCommand("getService|gs", app => { new GetServiceCommand(app, parentCommand); });
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            // The licence-information subcommand hangs under this command, so it is reached as
            // "getService" followed by the licence subcommand.
            LicenseInfoProviderCommand.AddToParent(this);
        }
    }
}
