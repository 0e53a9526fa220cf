using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.AlarmsAndEvents;

namespace OpcCmd.Commands.DAClient
{
    /// <summary>
    /// Manages (creates and/or deletes) object of type <see cref="OpcLabs.EasyOpc.DataAccess.EasyDAClientManagement"/>. 
    /// </summary>
    public class ManageCommand : TargetObjectCommand<OpcLabs.EasyOpc.DataAccess.EasyDAClientManagement>
    {
        public ManageCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)),
            (commandBase) => new OpcLabs.EasyOpc.DataAccess.EasyDAClientManagement(),
            parentCommand)
        {
            application.Description = "Manage the component";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            // Always is used here instead of Check.
            Always.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("manage|m", app => new ManageCommand(app, parentCommand));
        }
    }
}
