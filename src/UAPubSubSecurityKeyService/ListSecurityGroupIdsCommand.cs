using System.Collections.Generic;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Collections.Specialized;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Navigation;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub.SecurityKeyService;

namespace OpcCmd.Commands.UAPubSubSecurityKeyService
{
    /// <summary>
    /// Command that lists security group identifiers in a folder of the security key service,
    /// optionally including subfolders.
    /// </summary>
    internal class ListSecurityGroupIdsCommand : ArgumentsActionCommand<StringCollection>
    {
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand(
                "listSecurityGroupIds|lsgi",
                app =>
                {
                    new ListSecurityGroupIdsCommand(app, parentCommand);
                });
        }

        public ListSecurityGroupIdsCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(application: Check.PassThroughNonNull(application, nameof(application)),
                parentCommand: parentCommand, interactiveUsage: -1,
                createArgumentsFunction: () => new StringCollection())
        {
            application.Description = "List Ids of security groups in given SKS folder";
        }

        /// <summary>
        /// The option state is read here, during evaluation, so ExecuteCommand works from the
        /// captured flag rather than the option object.
        /// </summary>
        protected override void Evaluate()
        {
            base.Evaluate();

            _recursive = RecursiveCommandOption.HasValue();
        }

        protected override bool ExecuteCommand()
        {
            // The parent must be a TargetObjectCommand over the read-only security key service, or
            // the cast throws.
            ListSecurityGroupIds(pubSubSecurityKeyService: ((TargetObjectCommand<IUAReadOnlyPubSubSecurityKeyService>)ParentCommand).Target,
                securityGroupFolderPath: CurrentArguments, recursive: _recursive);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // The parsed browse names replace the whole argument collection on each evaluation.
            AddArgument(name: "securityGroupFolderPathString",
                description: "Path to the folder that contains the security group",
                evaluateFunction: (_, argument) =>
                    CurrentArguments = BrowsePath.Parse(argument.ValueNotNull()).BrowseNames);
            // The option takes no value; its mere presence turns recursion on.
            RecursiveCommandOption = Application.OptionNotNull("--recursive|-r",
                "Also return groups from subfolders, recursively", CommandOptionType.NoValue);
            RepeatCommand.AddToParent(this);
        }

        /// <summary>
        /// Defaults to false, so without the option only the given folder is searched.
        /// </summary>
        private bool _recursive;

        private CommandOption RecursiveCommandOption { get; set; }

        private void ListSecurityGroupIds(IUAReadOnlyPubSubSecurityKeyService pubSubSecurityKeyService, IReadOnlyList<string>? securityGroupFolderPath, bool recursive)
        {
            Check.RequiresNotNull(pubSubSecurityKeyService, nameof(pubSubSecurityKeyService));
            Check.RequiresNotNull(securityGroupFolderPath, nameof(securityGroupFolderPath));

            StringCollection? securityGroupIds = null;
            if (!TryOperation("Listing security group Ids...",
                () =>
                {
                    securityGroupIds = pubSubSecurityKeyService.ListSecurityGroupIds(securityGroupFolderPath, recursive);
                })) return;
            // Reached only when TryOperation succeeded, so the identifiers were assigned.
            SetResultObject(securityGroupIds!);
        }
    }
}
