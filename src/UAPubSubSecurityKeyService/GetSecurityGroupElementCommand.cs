using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Navigation;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub.SecurityKeyService;
using OpcLabs.EasyOpc.UA.PubSub.SecurityKeyService.Extensions;


namespace OpcCmd.Commands.UAPubSubSecurityKeyService
{
    /// <summary>
    /// Represents the command to get a security group element from the PubSub security key service.
    /// </summary>
    internal class GetSecurityGroupElementCommand :
        ArgumentsActionCommand<NamedObjectInFolderDescriptor>
    {
        #region Constructor

        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        /// <param name="application">Command-line application.</param>
        /// <param name="parentCommand">Parent command.</param>
        public GetSecurityGroupElementCommand(CommandLineApplication application, CommandBase parentCommand)
            :
            base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, interactiveUsage: -1, createArgumentsFunction: () => new NamedObjectInFolderDescriptor())
        {
            // The arguments fill a NamedObjectInFolderDescriptor: the first one gives the name,
            // the second gives the folder path.
            application.Description = @"Get the given security group element";
        }

        #endregion

        /// <summary>
        /// Adds this command to the specified parent.
        /// </summary>
        /// <param name="parentCommand">Parent command.</param>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("getSecurityGroupElement|gsge", app => { new GetSecurityGroupElementCommand(app, parentCommand); });
        }

        #region Public Constants

        /// <summary>An example of command's usage.</summary>
        public const string BasicUsageExample = @"Simple";

        #endregion

        /// <summary>
        /// Executes the command itself.
        /// </summary>
        protected override bool ExecuteCommand()
        {
            // Needs a parent that targets IUAReadOnlyPubSubSecurityKeyService; any other parent
            // makes the cast throw.
            this.GetSecurityGroupElement(((TargetObjectCommand<IUAReadOnlyPubSubSecurityKeyService>)this.ParentCommand).Target, this.CurrentArguments);

            return true;
        }

        /// <summary>
        /// Resets the command.
        /// </summary>
        /// <param name="parentCommand">Parent command.</param>
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            AddArgument("securityGroupId", "Id of the security group", (_, argument) => this.CurrentArguments.Name = argument.ValueNotNull());
            // The folder path is parsed into its browse names, as in the browseSecurityGroups
            // command.
            AddArgument("securityGroupFolderPathString", "Path to the folder that contains the security group", (_, argument) => this.CurrentArguments.FolderPath = BrowsePath.Parse(argument.ValueNotNull()).BrowseNames);

            RepeatCommand.AddToParent(this);
            this.AddUsageExample(BasicUsageExample);
        }

        private void GetSecurityGroupElement(IUAReadOnlyPubSubSecurityKeyService pubSubSecurityKeyService, NamedObjectInFolderDescriptor securityGroupDescriptor)
        {
            Check.RequiresNotNull(pubSubSecurityKeyService, nameof(pubSubSecurityKeyService));
            Check.RequiresNotNull(securityGroupDescriptor, nameof(securityGroupDescriptor));

            OpcLabs.BaseLib.Security.KeyManagement.Configuration.SecurityGroupElement securityGroupElement = null;

            // The name and the folder together identify the element; if the call fails,
            // TryOperation reports it and the method returns without setting a result.
            if (!TryOperation(@"Getting security group element...", () => { securityGroupElement = pubSubSecurityKeyService.GetSecurityGroupElement(securityGroupDescriptor.Name, securityGroupDescriptor.FolderPath); }))
                return;

            SetResultObject(securityGroupElement, null);
        }
    }
}
