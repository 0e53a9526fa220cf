using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Extensibility;
using OpcLabs.BaseLib.Extensibility.Internal;
using OpcLabs.CommandLine.Commands;
using OpcLabs.CommandLine.Commands.Plugins;
using OpcLabs.EasyOpc.UA;
using Microsoft.Extensions.DependencyInjection;
using McMaster.Extensions.CommandLineUtils;

namespace OpcCmd.Commands.UAServer
{
    /// <summary>
    /// The "manage" command.
    /// </summary>
    public class ManageCommand : TargetObjectCommand<EasyUAServerManagement>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public ManageCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), _ => new EasyUAServerManagement(), parentCommand, null, 0)
        {
            // The target is a new EasyUAServerManagement created through the factory passed to the
            // base constructor.
            application.Description = "Manage the component";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            // The parent is required, and the command is registered under "manage" and the short
            // alias "m".
            Always.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("manage|m", app => new ManageCommand(app, parentCommand));
        }

        /// <inheritdoc />
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // The plugin management is looked up on the target at call time, so the target must
            // implement IServiceProvider.
            PluginsCommand.AddToParent(this, _ => Target.GetService<IPluginManagement>());
        }
    }
}
