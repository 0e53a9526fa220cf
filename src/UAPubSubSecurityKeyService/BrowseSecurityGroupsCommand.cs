using System.Collections.Generic;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Collections.Specialized;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Navigation;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub.SecurityKeyService;
using OpcLabs.EasyOpc.UA.PubSub.SecurityKeyService.Extensions;


namespace OpcCmd.Commands.UAPubSubSecurityKeyService
{
    /// <summary>
    /// Represents the command to browse for security groups in a security group folder of the PubSub security key service.
    /// </summary>
    internal class BrowseSecurityGroupsCommand :
        ArgumentsActionCommand<StringCollection>
    {
        #region Constructor

        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        /// <param name="application">Command-line application.</param>
        /// <param name="parentCommand">Parent command.</param>
        public BrowseSecurityGroupsCommand(CommandLineApplication application, CommandBase parentCommand)
            :
            base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, interactiveUsage: -1, createArgumentsFunction: () => new StringCollection())
        {
            application.Description = @"Browse for security groups in given security group folder";
        }

        #endregion

        /// <summary>
        /// Adds this command to the specified parent.
        /// </summary>
        /// <param name="parentCommand">Parent command.</param>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("browseSecurityGroups|bsg", app => { new BrowseSecurityGroupsCommand(app, parentCommand); });
        }


        /// <summary>
        /// Evaluates the application arguments.
        /// </summary>
        protected override void Evaluate()
        {
            base.Evaluate();

            // The option is read into a field here because ExecuteCommand runs after Evaluate and
            // does not look at the option again.
            this._recursive = this.RecursiveCommandOption.HasValue();
        }

        /// <summary>
        /// Executes the command itself.
        /// </summary>
        protected override bool ExecuteCommand()
        {
            // The parent must be a TargetObjectCommand over IUAReadOnlyPubSubSecurityKeyService;
            // any other parent fails this cast with InvalidCastException.
            this.BrowseSecurityGroups(((TargetObjectCommand<IUAReadOnlyPubSubSecurityKeyService>)this.ParentCommand).Target, this.CurrentArguments, this._recursive);

            return true;
        }

        /// <summary>
        /// Resets the command.
        /// </summary>
        /// <param name="parentCommand">Parent command.</param>
        protected override void Reset(CommandBase parentCommand)
        {

            base.Reset(parentCommand);

            // The path string is parsed into its browse names, and the parsed names replace the
            // whole argument collection, so each run starts from a fresh list.
            AddArgument("securityGroupFolderPathString", "Path to the folder that contains the security group", (_, argument) => this.CurrentArguments = BrowsePath.Parse(argument.ValueNotNull()).BrowseNames);

            // A flag option: it is either present or absent and takes no value.
            this.RecursiveCommandOption = this.Application.OptionNotNull("--recursive|-r", @"Also return security groups from subfolders, recursively", CommandOptionType.NoValue);

            RepeatCommand.AddToParent(this);
        }

        private CommandOption RecursiveCommandOption { get; set; }


        private bool _recursive;

        private void BrowseSecurityGroups(IUAReadOnlyPubSubSecurityKeyService pubSubSecurityKeyService, IReadOnlyList<string> securityGroupFolderPath, bool recursive)
        {
            Check.RequiresNotNull(pubSubSecurityKeyService, nameof(pubSubSecurityKeyService));
            Check.RequiresNotNull(securityGroupFolderPath, nameof(securityGroupFolderPath));

            System.Collections.ObjectModel.KeyedCollection<string, OpcLabs.BaseLib.Security.KeyManagement.Configuration.SecurityGroupElement> securityGroupElements = null;

            // TryOperation reports the failure itself; on failure no result object is set and the
            // method simply returns.
            if (!TryOperation(@"Browsing security groups...", () => { securityGroupElements = pubSubSecurityKeyService.BrowseSecurityGroups(securityGroupFolderPath, recursive); }))
                return;

            // The result has no caption, so null is passed.
            SetResultObject(securityGroupElements, null);
        }
    }
}
