using Microsoft.Extensions.DependencyInjection;
using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.CommandLine.Commands.Plugins;
using OpcLabs.EasyOpc.UA.PubSub;

namespace OpcCmd.Commands.UASubscriber
{
    // ------------------------------------------------------------------------------------------------
    /// <summary>
    /// The manage command.
    /// </summary>
    // ------------------------------------------------------------------------------------------------
    public class ManageCommand : TargetObjectCommand<EasyUASubscriberManagement>
    {
        // ------------------------------------------------------------------------------------------------
        /// <summary>
        /// Constructor.
        /// </summary>
        // ------------------------------------------------------------------------------------------------
        public ManageCommand(CommandLineApplication application, CommandBase parentCommand) : base(
            Check.PassThroughNonNull(application, nameof(application)), (_) => new EasyUASubscriberManagement(), parentCommand)
        {
            application.Description = "Manage the component";
        }

        // ------------------------------------------------------------------------------------------------
        /// <summary>
        /// Adds this command to a parent command.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        // ------------------------------------------------------------------------------------------------
        public static void AddToParent(CommandBase parentCommand)
        {
            Always.RequiresNotNull(parentCommand, nameof(parentCommand));
            // The command is registered as "manage", with the short alias "m".
            parentCommand.AddCommand("manage|m", app => { new ManageCommand(app, parentCommand); });
        }

        // ------------------------------------------------------------------------------------------------
        /// <summary>
        /// Resets this instance.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        // ------------------------------------------------------------------------------------------------
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // A factory is passed instead of the service itself. IPluginManagement is therefore
            // looked up on Target, the EasyUASubscriberManagement built by the constructor's
            // factory, only when the plug-ins subcommand asks for it.
            PluginsCommand.AddToParent(this, (_) => Target.GetService<OpcLabs.BaseLib.Extensibility.Internal.IPluginManagement>());
        }
    }
}
