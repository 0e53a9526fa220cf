using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc;
using OpcLabs.EasyOpc.AlarmsAndEvents;
using OpcLabs.EasyOpc.AlarmsAndEvents.AddressSpace;
using OpcLabs.EasyOpc.AlarmsAndEvents.Extensions;
using OpcLabs.EasyOpc.AlarmsAndEvents.OperationModel;
using OpcCmd.Commands.AE;
using OpcCmd.Commands.Opc;

namespace OpcCmd.Commands.AEClient
{
    /// <summary>A command that browses and displays child nodes of an OPC A&amp;E node.</summary>
    internal class BrowseNodesCommand : ArgumentsActionCommand<VoidObject>
    {
        /// <summary>Basic usage example.</summary>
        public const string BasicUsageExample = @"OPCLabs.KitEventServer.2";

        /// <summary>The tree option.</summary>
        private CommandOption TreeCommandOption { get; set; }

        /// <summary>Specifies whether to perform tree browsing.</summary>
        private bool _tree;

        /// <summary>Parameters for the browsing.</summary>
        private AEBrowseParameters _browseParameters = new AEBrowseParameters();

        /// <summary>Current parameters for the browsing.</summary>
        private AEBrowseParameters _currentBrowseParameters = new AEBrowseParameters();

        /// <summary>Descriptor of the node where the browsing should be started.</summary>
        private AENodeDescriptor _currentParentNodeDescriptor = AENodeDescriptor.Null;

        /// <summary>Descriptor of the server to be browsed.</summary>
        private ServerDescriptor _currentServerDescriptor = new ServerDescriptor();

        /// <summary>Descriptor of the node where the browsing should be started.</summary>
        private AENodeDescriptor _parentNodeDescriptor = AENodeDescriptor.Null;

        /// <summary>Descriptor of the server to be browsed.</summary>
        private ServerDescriptor _serverDescriptor = new ServerDescriptor();

        /// <summary>
        /// Creates a new instance of this command.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="parentCommand"></param>
        public BrowseNodesCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1, () => VoidObject.Instance)
        {
            application.Description = "Browse and display child nodes on a node";
        }

        /// <summary>
        /// Adds an instance of this command to a parent command.
        /// </summary>
        /// <param name="parentCommand"></param>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("browseNodes|bn", app => { new BrowseNodesCommand(app, parentCommand); });
        }

        /// <summary>
        /// Parameters for the browsing.
        /// </summary>
        public AEBrowseParameters BrowseParameters
        {
            get { return _browseParameters; }
            set { _browseParameters = Always.PassThroughNonNull(value, nameof(value)); }
        }

        /// <summary>
        /// Descriptor of the node where the browsing should be started.
        /// </summary>
        public AENodeDescriptor ParentNodeDescriptor
        {
            get { return _parentNodeDescriptor; }
            set { _parentNodeDescriptor = Always.PassThroughNonNull(value, nameof(value)); }
        }

        /// <summary>
        /// Descriptor of the server to be browsed.
        /// </summary>
        public ServerDescriptor ServerDescriptor
        {
            get { return _serverDescriptor; }
            set { _serverDescriptor = Always.PassThroughNonNull(value, nameof(value)); }
        }

        protected override void Evaluate()
        {
            base.Evaluate();
            // The tree flag is read again on each evaluation, so a repeated run picks up whether
            // --tree was given this time.
            _tree = TreeCommandOption.HasValue();
        }

        /// <summary>
        /// Executes the command.
        /// </summary>
        protected override bool ExecuteCommand()
        {
            // An unset parent node means the root, so running with only a server name lists the
            // top level of the server's area and source space.
            BrowseNodes(((TargetObjectCommand<EasyAEClient>)ParentCommand).Target, ServerDescriptor,
                ParentNodeDescriptor.IsNull ? AENodeDescriptor.Root : ParentNodeDescriptor, BrowseParameters);
            return true;
        }

        protected override void FromDefault()
        {
            base.FromDefault();
            // FromDefault copies the public properties into the working fields that the argument
            // and option handlers write to, so parsed values start from the configured defaults.
            // The handlers edit the browse parameters in place, so they get a copy of their own.
            _currentBrowseParameters = (AEBrowseParameters)BrowseParameters.Clone();
            _currentParentNodeDescriptor = ParentNodeDescriptor;
            _currentServerDescriptor = ServerDescriptor;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            // The handlers write only to the working fields, never to the public properties; those
            // change only when ToDefault runs.
            OpcCommandParts.ServerDescriptor(this, () => _currentServerDescriptor, descriptor => _currentServerDescriptor = descriptor);
            AECommandParts.NodeDescriptor(this, () => _currentParentNodeDescriptor,
                descriptor => _currentParentNodeDescriptor = descriptor);
            // The browse filter can be given as a positional argument or as --browseFilter; both
            // set the same field, so the one processed last decides.
            AddArgument(AEStockParameters.AEBrowseFilter(this).Name, "Browse parameters (filtering conditions)",
                (_, argument) => _currentBrowseParameters.BrowseFilter = ParseEnum<AEBrowseFilter>(argument.ValueNotNull()));
            AddOption($"--browseFilter|-bf {AEStockParameters.AEBrowseFilter(this)}", "Browse filter",
                (_, option) => _currentBrowseParameters.BrowseFilter = ParseEnum<AEBrowseFilter>(option.ValueNotNull()));
            AddOption($"--vendorFilter|-vf <string>", "Vendor filter",
                (_, option) => _currentBrowseParameters.VendorFilter = option.ValueNotNull());
            // The tree option is kept as a property because it takes no value and is read in
            // Evaluate, not through a handler.
            TreeCommandOption = Application.OptionNotNull("--tree|-t", "Browse as a tree", CommandOptionType.NoValue);
            RepeatCommand.AddToParent(this);
            AddUsageExample(BasicUsageExample);
            AddUsageExample(@"OPCLabs.KitEventServer.2 Simulation");
            AddUsageExample(@"OPCLabs.KitEventServer.2 Simulation --browseFilter Sources");
            AddUsageExample(@"OPCLabs.KitEventServer.2 --tree");
        }

        /// <summary>
        /// Resets the values to values in the parent command.
        /// </summary>
        protected override void ToDefault()
        {
            base.ToDefault();
            // ToDefault copies the parsed working values back through the property setters, whose
            // non-null checks reject a null that an option handler produced.
            BrowseParameters = _currentBrowseParameters;
            ParentNodeDescriptor = _currentParentNodeDescriptor;
            ServerDescriptor = _currentServerDescriptor;
        }

        /// <summary>
        /// Browses an A&amp;E server.
        /// </summary>
        private void BrowseNodes(IEasyAEClient client, ServerDescriptor serverDescriptor,
            AENodeDescriptor parentNodeDescriptor, AEBrowseParameters browseParameters)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(serverDescriptor, nameof(serverDescriptor));
            Check.RequiresNotNull(parentNodeDescriptor, nameof(parentNodeDescriptor));
            Check.RequiresNotNull(browseParameters, nameof(browseParameters));

            // Tree browsing hands back the traversable result without TryOperation, so failures
            // appear only when the result is walked, not here.
            if (_tree)
            {
                GenericInteraction.Information(ServiceProvider, "Browsing OPC A&E node tree...");
                var treeTraversable = client.BrowseTree(new AEBrowseArguments(serverDescriptor, parentNodeDescriptor, browseParameters));
                SetResultObject(treeTraversable);
            }
            else
            {
                AENodeElementCollection nodeElementCollection = null;
                // When the browse fails, TryOperation returns false and no result object is set.
                if (!TryOperation("Browsing nodes...", () =>
                    nodeElementCollection = client.BrowseNodes(serverDescriptor, parentNodeDescriptor, browseParameters))) return;
                // The assertion holds because a successful TryOperation has run the lambda that
                // assigns the collection.
                Check.AssertNotNull(nodeElementCollection);
                SetResultObject(nodeElementCollection);
            }
        }
    }
}
