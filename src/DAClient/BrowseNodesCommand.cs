using McMaster.Extensions.CommandLineUtils;

using OpcCmd.Commands.DA;
using OpcCmd.Commands.Opc;

using OpcLabs.BaseLib.ComInterop;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Extensions;
using OpcLabs.BaseLib.Graphs;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.DataAccess;
using OpcLabs.EasyOpc.DataAccess.AddressSpace;
using OpcLabs.EasyOpc.DataAccess.Extensions;
using OpcLabs.EasyOpc.DataAccess.Graphs;
using OpcLabs.EasyOpc.DataAccess.Nodes;
using OpcLabs.EasyOpc.DataAccess.OperationModel;


namespace OpcCmd.Commands.DAClient
{
    /// <summary>
    /// Command that browses the child nodes of a node, either as a flat collection or as a
    /// traversable tree when --tree is given.
    /// </summary>
    internal class BrowseNodesCommand: ArgumentsActionCommand<VoidObject>
    {
        public BrowseNodesCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1, () => VoidObject.Instance)
        {
            application.Description = "Browse and display child nodes on a node";
        }

        public const string BasicUsageExample = "OPCLabs.KitServer.2";

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("browseNodes|bn",
                app => { new BrowseNodesCommand(app, parentCommand); });
        }

        public DABrowseParameters BrowseParameters
        {
            get => _browseParameters;
            set => _browseParameters = Always.PassThroughNonNull(value, nameof(value));
        }


        public DANodeDescriptor ParentNodeDescriptor
        {
            get => _parentNodeDescriptor;
            set => _parentNodeDescriptor = Always.PassThroughNonNull(value, nameof(value));
        }

        public OpcLabs.EasyOpc.ServerDescriptor ServerDescriptor
        {
            get => _serverDescriptor;
            set => _serverDescriptor = Always.PassThroughNonNull(value, nameof(value));
        }

        protected override void Evaluate()
        {
            base.Evaluate();
            // The tree flag is captured here, at evaluation time, rather than read from the option
            // inside BrowseNodes.
            _tree = TreeCommandOption.HasValue();
        }

        protected override bool ExecuteCommand()
        {
            // The parent node defaults to Null rather than Root, so it is replaced by Root here. A
            // run without a node argument therefore browses from the top of the address space.
            BrowseNodes(((TargetObjectCommand<EasyDAClient>)ParentCommand).Target, ServerDescriptor,
                ParentNodeDescriptor.IsNull ? DANodeDescriptor.Root : ParentNodeDescriptor, BrowseParameters);
            return true;
        }

        /// <summary>
        /// Carries the applied values back into the working fields, so repeated runs keep the
        /// previous settings as their starting point.
        /// </summary>
        protected override void FromDefault()
        {
            base.FromDefault();
            // The filter callbacks edit the browse parameters in place, so they get a copy of their own.
            _currentBrowseParameters = (DABrowseParameters)BrowseParameters.Clone();
            _currentParentNodeDescriptor = ParentNodeDescriptor;
            _currentServerDescriptor = ServerDescriptor;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            Opc.OpcCommandParts.ServerDescriptor(this, () => _currentServerDescriptor,
                descriptor => _currentServerDescriptor = descriptor);
            DACommandParts.NodeDescriptor(this, () => _currentParentNodeDescriptor,
                descriptor => _currentParentNodeDescriptor = descriptor);

            // The positional argument and the --browseFilter option both set the same
            // BrowseFilter. Whichever callback runs last wins.
            AddArgument(DAStockParameters.DABrowseFilter(this).Name, "Browse parameters (filtering conditions)",
                (_, argument) => _currentBrowseParameters.BrowseFilter =
                    ParseEnum<DABrowseFilter>(argument.ValueNotNull()));
            AddOption($"--browseFilter|-bf {DAStockParameters.DABrowseFilter(this)}", "Browse filter",
                (_, option) => _currentBrowseParameters.BrowseFilter =
                    ParseEnum<DABrowseFilter>(option.ValueNotNull()));
            AddOption("--elementNameFilter|-enf <string>",
                "Element name filter (wildcards)", (_, option) =>
                    _currentBrowseParameters.ElementNameFilter = option.ValueNotNull());
            AddOption("--vendorFilter|-vf <string>", "Vendor filter",
                (_, option) => _currentBrowseParameters.VendorFilter = option.ValueNotNull());
            // The text is parsed as VarTypes and then cast to VarType. This relies on the two
            // enums sharing numeric values.
            AddOption($"--dataTypeFilter|-dtf {Opc.OpcStockParameters.VarType(this)}",
                "Data type filter (Empty = no filtering)",
                (_, option) => _currentBrowseParameters.DataTypeFilter =
                    (VarType) ParseEnum<VarTypes>(option.ValueNotNull()));
            // The text is parsed as DAAccessRights and cast to DAAccessRight, so the numeric
            // values of the two enums must match.
            AddOption($"--accessRightsFilter|-arf {DAStockParameters.DAAccessRights(this)}", "Access rights filter",
                (_, option) => _currentBrowseParameters.AccessRightsFilter =
                    (OpcLabs.EasyOpc.DataAccess.DAAccessRight) ParseEnum<DAAccessRights>(option.ValueNotNull()));

            // This is a NoValue option: only its presence matters, and it is read through HasValue
            // in Evaluate.
            TreeCommandOption = Application.OptionNotNull("--tree|-t", "Browse as a tree", CommandOptionType.NoValue);

            RepeatCommand.AddToParent(this);

            AddUsageExample(BasicUsageExample);
            AddUsageExample("OPCLabs.KitServer.2 Simulation");
            AddUsageExample("http://opcxml.demo-this.com/XmlDaSampleServer/Service.asmx");
            AddUsageExample("OPCLabs.KitServer.2 --tree");
        }

        protected override void ToDefault()
        {
            base.ToDefault();
            // The filter callbacks mutate _currentBrowseParameters in place. After this
            // assignment, BrowseParameters refers to that same instance.
            BrowseParameters = _currentBrowseParameters;
            ParentNodeDescriptor = _currentParentNodeDescriptor;
            ServerDescriptor = _currentServerDescriptor;
        }

        private CommandOption TreeCommandOption
        {
            get;
            set;
        }

        private void BrowseNodes(OpcLabs.EasyOpc.DataAccess.IEasyDAClient client,
            OpcLabs.EasyOpc.ServerDescriptor serverDescriptor, DANodeDescriptor parentNodeDescriptor,
            DABrowseParameters browseParameters)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(serverDescriptor, nameof(serverDescriptor));
            Check.RequiresNotNull(parentNodeDescriptor, nameof(parentNodeDescriptor));
            Check.RequiresNotNull(browseParameters, nameof(browseParameters));

            // The tree branch is not wrapped in TryOperation. Its result is a traversable object,
            // so any failure while enumerating it happens later, outside this method.
            if (_tree)
            {
                GenericInteraction.Information(ServiceProvider, "Browsing OPC DA node tree...");
                ITreeTraversable<DANodeTreePosition> tree = client.BrowseTree(new DABrowseArguments(serverDescriptor,
                    parentNodeDescriptor, browseParameters));
                SetResultObject(tree);
            }
            else
            {
                DANodeElementCollection nodeElementCollection = null;
                // When the operation fails, TryOperation returns false and nothing is set as the
                // result.
                if (!TryOperation("Browsing nodes...", delegate
                    {
                        nodeElementCollection = client.BrowseNodes(serverDescriptor, parentNodeDescriptor,
                            browseParameters);
                    }))
                    return;
                Check.AssertNotNull(nodeElementCollection);
                SetResultObject(nodeElementCollection);
            }
        }

        private bool _tree;
        private DABrowseParameters _browseParameters = new DABrowseParameters();
        private DABrowseParameters _currentBrowseParameters = new DABrowseParameters();

        /// <summary>
        /// Null marks that no node was given. ExecuteCommand maps it to Root.
        /// </summary>
        private DANodeDescriptor _currentParentNodeDescriptor = DANodeDescriptor.Null;

        private OpcLabs.EasyOpc.ServerDescriptor _currentServerDescriptor = new OpcLabs.EasyOpc.ServerDescriptor();
        private DANodeDescriptor _parentNodeDescriptor = DANodeDescriptor.Null;
        private OpcLabs.EasyOpc.ServerDescriptor _serverDescriptor = new OpcLabs.EasyOpc.ServerDescriptor();
    }
}
