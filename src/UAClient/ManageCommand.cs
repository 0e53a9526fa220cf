using McMaster.Extensions.CommandLineUtils;
using Microsoft.Extensions.DependencyInjection;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Extensibility.Internal;
using OpcLabs.CommandLine.Commands;
using OpcLabs.CommandLine.Commands.Plugins;
using OpcLabs.EasyOpc.UA;

namespace OpcCmd.Commands.UAClient
{
    //-----------------------------------------
    // opcCmd uaClient manage
    //-----------------------------------------
    public class ManageCommand : TargetObjectCommand<EasyUAClientManagement>
    {
        //-----------------------------------------
        // Initialization

        public ManageCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application), (CommandBase _) => new EasyUAClientManagement(), parentCommand, interactiveUsage: 0)
        {
            application.Description = "Manage the component";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Always.RequiresNotNull(parentCommand, nameof(parentCommand));

            // The short alias "m" is accepted as well as "manage".
            parentCommand.AddCommand("manage|m", app => new ManageCommand(app, parentCommand));
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            // Target here is the management object, not the client, so plugin management is
            // resolved from it.
            PluginsCommand.AddToParent(this, (CommandBase _) => Target.GetService<IPluginManagement>());
        }
    }
}
