// Stand-in for the SDK's command-line framework: the command that lists the plug-ins of a component.
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Extensibility.Internal;

namespace OpcLabs.CommandLine.Commands.Plugins
{
    public sealed class PluginsCommand : CommonCommandBase
    {
        private readonly Func<CommandBase, IPluginManagement?> _getPluginManagement;

        private PluginsCommand(CommandLineApplication application, CommandBase parentCommand,
            Func<CommandBase, IPluginManagement?> getPluginManagement)
            : base(application, parentCommand, parentCommand.ServiceProvider)
        {
            _getPluginManagement = getPluginManagement;
            application.Description = "List the plug-ins of the component";
        }

        public static void AddToParent(CommandBase parentCommand, Func<CommandBase, IPluginManagement?> getPluginManagement) =>
            parentCommand.AddCommand("plugins", app => new PluginsCommand(app, parentCommand, getPluginManagement));

        protected override bool ExecuteCommand()
        {
            var pluginManagement = _getPluginManagement(ParentCommand!);
            if (pluginManagement is null)
            {
                GenericInteraction.Warning(ServiceProvider, "The component does not support plug-in management.");
                return false;
            }
            SetResultObject(pluginManagement.PluginNames, "Plug-ins");
            return true;
        }
    }
}
