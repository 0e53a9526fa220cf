using System;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub.Configuration;

namespace OpcCmd.Commands.UAPubSubConfiguration
{
    /// <summary>
    /// Holds a read-only PubSub configuration as its target and registers every browse, get and
    /// list subcommand that works on it.
    /// </summary>
    internal class UAPubSubConfigurationCommand : TargetObjectCommand<IUAReadOnlyPubSubConfiguration>
    {
        public UAPubSubConfigurationCommand(CommandLineApplication application,
            Func<CommandBase, IUAReadOnlyPubSubConfiguration> createTargetFunction, CommandBase parentCommand,
            object creationContext, int? interactiveUsage)
            : base(Check.PassThroughNonNull(application, nameof(application)), createTargetFunction, parentCommand,
                creationContext, interactiveUsage)
        {
        }

        public override string GetPromptName()
        {
            // The prompt name shown when this command is used interactively.
            return "uaPubSubConfiguration";
        }

        protected override void Reset(CommandBase parentCommand)
        {
            // Runs base.Reset first, so the subcommands are added to a freshly reset command each
            // time.
            base.Reset(parentCommand);
            BrowseConnectionsCommand.AddToParent(this);
            BrowseDataSetWritersCommand.AddToParent(this);
            BrowsePublishedDataSetsCommand.AddToParent(this);
            BrowseTreeCommand.AddToParent(this);
            BrowseWriterGroupsCommand.AddToParent(this);
            // The subcommands cast ParentCommand to
            // TargetObjectCommand<IUAReadOnlyPubSubConfiguration>, so they must only be added
            // under this type.
            GetConnectionElementCommand.AddToParent(this);
            GetDataSetWriterElementCommand.AddToParent(this);
            GetPublishedDataSetElementCommand.AddToParent(this);
            GetPublishedDataSetSourceElementCommand.AddToParent(this);
            GetPubSubConfigurationElementCommand.AddToParent(this);
            GetWriterGroupElementCommand.AddToParent(this);
            ListConnectionNamesCommand.AddToParent(this);
            ListDataSetFolderNamesCommand.AddToParent(this);
            ListDataSetWriterLocatorsCommand.AddToParent(this);
            ListDataSetWriterNamesCommand.AddToParent(this);
            ListPublishedDataSetNamesCommand.AddToParent(this);
            ListWriterGroupNamesCommand.AddToParent(this);
        }
    }
}
