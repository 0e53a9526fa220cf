using System;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcLabs.CommandLine.Commands.StreamLoader;
using OpcCmd.Commands.UAPubSubConfiguration;
using OpcLabs.EasyOpc.UA.PubSub.Configuration;
using OpcLabs.EasyOpc.UA.PubSub.InformationModel;

namespace OpcCmd.Commands.UAPublishSubscribeClient
{
    /// <summary>
    /// Loads a configuration from a UABinary stream, then hands it to a
    /// UAPubSubConfigurationCommand so the same browse and list subcommands apply.
    /// </summary>
    internal class LoadUABinaryConfigurationCommand : StreamLoaderCommand<IUAReadOnlyPubSubConfiguration>
    {
        public LoadUABinaryConfigurationCommand(CommandLineApplication application,
            Func<CommandBase, OpcLabs.BaseLib.IO.StreamLoader<IUAReadOnlyPubSubConfiguration>> createTargetFunction,
            CommandBase parentCommand)
            : base(
                Check.PassThroughNonNull(application, nameof(application)), createTargetFunction,
                (app, parent) => new UAPubSubConfigurationCommand(app,
                    command => ((SubCommandBase<IUAReadOnlyPubSubConfiguration>) 
                        command.ParentCommand).Value, 
                parent, null, int.MaxValue), parentCommand)
        {
            application.Description = "Load a PubSub configuration in \"UABinary\" file format";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("loadUABinaryConfiguration|luabc",
                app =>
                {
                    new LoadUABinaryConfigurationCommand(app,
                        command => ((IEasyUAPublishSubscribeClient) ((TargetObjectCommand) parentCommand).Target)
                            .UAEncodedReadOnlyConfigurationLoader, parentCommand);
                });
        }
    }
}
