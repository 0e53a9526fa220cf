using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.BaseLib.Utilities.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub.SecurityKeyService;
using OpcLabs.EasyOpc.UA.PubSub.SecurityKeyService.Extensions;


namespace OpcCmd.Commands.UAPubSubSecurityKeyService
{
    /// <summary>
    /// Represents the command to browse the tree of the PubSub security key service.
    /// </summary>
    internal class BrowseTreeCommand :
        ArgumentsActionCommand<VoidObject>
    {
        #region Constructor

        /// <summary>
        /// Creates a new instance of this class.
        /// </summary>
        /// <param name="application">Command-line application.</param>
        /// <param name="parentCommand">Parent command.</param>
        public BrowseTreeCommand(CommandLineApplication application, CommandBase parentCommand)
            :
            base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, createArgumentsFunction: () => VoidObject.Instance)
        {
            application.Description = @"Browse the tree of the PubSub security key service";
        }

        #endregion

        /// <summary>
        /// Adds this command to the specified parent.
        /// </summary>
        /// <param name="parentCommand">Parent command.</param>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("browseTree|bt", app => { new BrowseTreeCommand(app, parentCommand); });
        }

        /// <summary>
        /// Executes the command itself.
        /// </summary>
        protected override bool ExecuteCommand()
        {
            this.BrowseTree(((TargetObjectCommand<IUAReadOnlyPubSubSecurityKeyService>)this.ParentCommand).Target);

            return true;
        }

        /// <summary>
        /// Resets the command.
        /// </summary>
        /// <param name="parentCommand">Parent command.</param>
        protected override void Reset(CommandBase parentCommand)
        {

            base.Reset(parentCommand);

            // The choice syntax strings are produced from the enum, so they stay in step with its
            // members when the enum changes.
            var treeNodeTypeParameter = this.AddParameter("uaSecurityKeyServiceTreeNodeType", EnumUtilities.NameChoiceSyntaxString(typeof(UAPubSubSecurityKeyServiceTreeNodeTypes)));
            var treeNodeTypesParameter = this.AddParameter("uaSecurityKeyServiceTreeNodeTypes", EnumUtilities.MultipleChoiceSyntaxString(treeNodeTypeParameter.ToString()));
            // Parsed as a UAPubSubSecurityKeyServiceTreeNodeTypes value, which replaces the
            // default below rather than adding to it.
            this.AddOption($"--TreeNodeTypes|-tnt {treeNodeTypesParameter}", @"Node types to return",
                (application, option) => this._treeNodeTypes = ParseEnum<UAPubSubSecurityKeyServiceTreeNodeTypes>(option.ValueNotNull()));

            RepeatCommand.AddToParent(this);
        }

        #region Private Instance Methods

        /// <summary>
        /// When --TreeNodeTypes is not given, the browse returns ObjectsChildren.
        /// </summary>
        private UAPubSubSecurityKeyServiceTreeNodeTypes _treeNodeTypes = UAPubSubSecurityKeyServiceTreeNodeTypes.ObjectsChildren;

        private void BrowseTree(IUAReadOnlyPubSubSecurityKeyService securityKeyService)
        {
            Check.RequiresNotNull(securityKeyService, nameof(securityKeyService));

            // Stays null when the browse fails, and in that case the early return below prevents
            // it from being used.
            OpcLabs.BaseLib.Graphs.ITreeTraversable<OpcLabs.EasyOpc.UA.PubSub.SecurityKeyService.Graphs.UAPubSubSecurityKeyServiceNodeTreePosition> treeTraversable = null;

            if (!TryOperation(@"Browsing OPC UA PubSub SKS tree...", () =>
            {
                treeTraversable = securityKeyService.BrowseTree(this._treeNodeTypes);
            }))
                return;

            SetResultObject(treeTraversable, null);
        }

        #endregion
    }
}
