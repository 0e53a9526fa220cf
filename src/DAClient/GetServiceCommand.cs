using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;

namespace OpcCmd.Commands.DAClient
{
    /// <summary>
    /// Exposes a service lookup under this command, with the license-info provider as its only
    /// subcommand.
    /// </summary>
    internal class GetServiceCommand : CommonCommand
    {
        public GetServiceCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Always.PassThroughNonNull(application, nameof(application)), parentCommand,
                  Always.PassThroughNonNull(parentCommand, nameof(parentCommand)).ServiceProvider)
        {
            application.Description = "Get specified service, for further operations";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("getService|gs", app => new GetServiceCommand(app, parentCommand));
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            // The subcommand is added on every reset, after the base reset.
            LicenseInfoProviderCommand.AddToParent(this);
        }
    }
}
