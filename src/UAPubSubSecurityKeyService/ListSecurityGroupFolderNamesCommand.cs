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
    /// Command that lists the names of security group folders under a given folder path of the
    /// security key service; its argument state is a collection of browse names.
    /// </summary>
    internal class ListSecurityGroupFolderNamesCommand : ArgumentsActionCommand<StringCollection>
    {
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand(
                "listSecurityGroupFolderNames|lsgfn",
                app =>
                {
                    new ListSecurityGroupFolderNamesCommand(app, parentCommand);
                });
        }

        public ListSecurityGroupFolderNamesCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(application: Check.PassThroughNonNull(application, nameof(application)),
                parentCommand: parentCommand, interactiveUsage: -1,
                createArgumentsFunction: () => new StringCollection())
        {
            application.Description = "List names of security group folders in the SKS";
        }

        protected override bool ExecuteCommand()
        {
            // The parent is assumed to be a TargetObjectCommand over the read-only security key
            // service; any other parent makes this cast throw.
            ListSecurityGroupFolderNames(pubSubSecurityKeyService: ((TargetObjectCommand<IUAReadOnlyPubSubSecurityKeyService>)ParentCommand).Target,
                securityGroupFolderPath: CurrentArguments);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // The path string is parsed into browse names that replace the current arguments, so
            // only the last parsed path is used.
            AddArgument(name: "securityGroupFolderPathString",
                description: "Path to the folder that contains the security group",
                evaluateFunction: (_, argument) =>
                    CurrentArguments = BrowsePath.Parse(argument.ValueNotNull()).BrowseNames);
            RepeatCommand.AddToParent(this);
        }

        private void ListSecurityGroupFolderNames(IUAReadOnlyPubSubSecurityKeyService pubSubSecurityKeyService,
            IReadOnlyList<string>? securityGroupFolderPath)
        {
            Check.RequiresNotNull(pubSubSecurityKeyService, nameof(pubSubSecurityKeyService));
            Check.RequiresNotNull(securityGroupFolderPath, nameof(securityGroupFolderPath));

            // Left null until the operation succeeds; a failed operation returns before the result
            // is set.
            StringCollection? securityGroupFolderNames = null;
            if (!TryOperation("Listing security group folder names...",
                () =>
                {
                    securityGroupFolderNames = pubSubSecurityKeyService
                        .ListSecurityGroupFolderNames(securityGroupFolderPath);
                })) return;
            // The null-forgiving operator relies on TryOperation having returned true, which only
            // happens after the assignment ran.
            SetResultObject(securityGroupFolderNames!);
        }
    }
}
