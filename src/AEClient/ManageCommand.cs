using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.AlarmsAndEvents;

// ReSharper disable once CheckNamespace
namespace OpcCmd.Commands.AEClient
{
    /// <summary>Manages the component.</summary>
    public class ManageCommand : TargetObjectCommand<EasyAEClientManagement>
#pragma warning disable CA1001 // Command objects are disposed of when their parent command is disposed of.
#pragma warning restore CA1001
    {
        /// <summary>Constructor.</summary>
        /// <param name="application">Command-line application object.</param>
        /// <param name="parentCommand">Parent command, or null if this is a top-level command.</param>
        public ManageCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application), _ => new EasyAEClientManagement(),
                parentCommand, creationContext: null, interactiveUsage: 0)
        {
            // The target is a new EasyAEClientManagement made by the factory passed to the base,
            // not the parent's client, so managing the component does not touch the parent's
            // target.
            application.Description = "Manage the component";
        }

        /// <summary>Adds a command of this type to a parent command as a subcommand.</summary>
        /// <param name="parentCommand">Parent command to add subcommand to.</param>
        public static void AddToParent(CommandBase parentCommand)
        {
            Always.RequiresNotNull(parentCommand);
            // The command is registered under the long name "manage" and the short alias "m".
            parentCommand.AddCommand("manage|m", app => { new ManageCommand(app, parentCommand); });
        }
    }
}
