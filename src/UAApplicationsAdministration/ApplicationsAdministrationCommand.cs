using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Administration.Internal;
using OpcCmd.Commands.UAAdministration;

namespace OpcCmd.Commands.UAApplicationsAdministration
{
    /// <summary>
    /// Command that performs UA applications administration.
    /// </summary>
    internal class ApplicationsAdministrationCommand : TargetObjectCommand<OpcLabs.EasyOpc.UA.Administration.Internal.UAApplicationsAdministration>
    {
        /// <summary>
        /// The target is obtained through a delegate from the parent's Target, and the cast
        /// requires the parent to be a UAAdministrationCommand.
        /// </summary>
        public ApplicationsAdministrationCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application, nameof(application)),
                 command => ((UAAdministrationCommand)parentCommand).Target.ApplicationsAdministration,
                 parentCommand)
        {
            application.Description = "Administration of OPC UA applications";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("applications|apps",
                app => new ApplicationsAdministrationCommand(app, parentCommand)
            );
        }

        public override string GetPromptName() => "uaApplicationsAdministration";

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Registered in Reset, so the fromFile subcommand exists again after every reset.
            FromFileCommand.AddToParent(this);
        }
    }
}
