using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcCmd.Commands.UAClientServerApplication;


namespace OpcCmd.Commands.UAServer.GetService
{
    /// <summary>
    /// Selects a service object of the parent server, such as the license info provider or the
    /// client-server application, for the subcommands that follow.
    /// </summary>
    internal class GetServiceCommand :
        CommonCommand
    {
        /// <summary>
        /// Zero minimum arguments, because the service is chosen by subcommand name rather than by
        /// argument.
        /// </summary>
        public GetServiceCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Always.PassThroughNonNull(application, nameof(application)), parentCommand, Always.PassThroughNonNull(parentCommand, nameof(parentCommand)).ServiceProvider, interactiveUsage: 0)
        {
            application.Description = @"Get specified service, for further operations";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("getService|gs", app => { new GetServiceCommand(app, parentCommand); });
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            LicenseInfoProviderCommand.AddToParent(this);

            // The same client-server application command is reused here; it works on whatever this
            // command exposes.
            UAClientServerApplicationCommand.AddToParent(this);
        }
    }
}
