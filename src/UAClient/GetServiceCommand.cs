using JetBrains.Annotations;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcCmd.Commands.UAClientApplication;

namespace OpcCmd.Commands.UAClient
{
    internal class GetServiceCommand : CommonCommand
    {
        public GetServiceCommand(
            [NotNull] CommandLineApplication application,
            [NotNull] CommandBase parentCommand
            )
            : base(
                Always.PassThroughNonNull(application, nameof(application)),
                parentCommand,
                Always.PassThroughNonNull(parentCommand, nameof(parentCommand)).ServiceProvider,
                null,
                0
                )
        {
            application.Description =
                "Get specified service, for further operations";
        }

        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            // The command answers to "getService" or the short alias "gs".
            parentCommand.AddCommand("getService|gs", app => new GetServiceCommand(app, parentCommand));
        }

        protected override void Reset()
        {
            base.Reset();
            // Subcommands are registered in Reset rather than the constructor, after base.Reset
            // has run, so they are added again on each reset.
            LicenseInfoProviderCommand.AddToParent(this);
            UAClientApplicationCommand.AddToParent(this);
        }
    }
}
