using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub.SecurityKeyService;
using System;

namespace OpcCmd.Commands.UAPubSubSecurityKeyService
{
    /// <summary>
    /// Interactive context command whose target is a read-only security key service; it hosts the
    /// subcommands that query it.
    /// </summary>
    internal class UAPubSubSecurityKeyServiceCommand : TargetObjectCommand<IUAReadOnlyPubSubSecurityKeyService>
    {
        public UAPubSubSecurityKeyServiceCommand(CommandLineApplication application,
            Func<CommandBase, IUAReadOnlyPubSubSecurityKeyService>? createTargetFunction, CommandBase parentCommand,
            object? creationContext, int? interactiveUsage)
            : base(application: Check.PassThroughNonNull(application, nameof(application)),
                createTargetFunction: createTargetFunction, parentCommand: parentCommand,
                creationContext: creationContext, interactiveUsage: interactiveUsage)
        {
        }

        /// <summary>
        /// Name shown in the interactive prompt while this command is the current context.
        /// </summary>
        public override string GetPromptName()
        {
            return "uaPubSubSecurityKeyService";
        }

        protected override void Reset(CommandBase parentCommand)
        {
            // Base reset runs first, then every subcommand is registered again with this command
            // as parent.
            base.Reset(parentCommand);

            BrowseSecurityGroupsCommand.AddToParent(this);
            BrowseTreeCommand.AddToParent(this);
            GetSecurityGroupElementCommand.AddToParent(this);
            GetSecurityKeysCommand.AddToParent(this);
            ListSecurityGroupFolderNamesCommand.AddToParent(this);
            ListSecurityGroupIdsCommand.AddToParent(this);
        }
    }
}
