using System;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc;
using OpcLabs.EasyOpc.DataAccess;

namespace OpcCmd.Commands.DAClient
{
    /// <summary>
    /// Browses access paths at a specified node of OPC server's namespace.
    /// </summary>
    /// <seealso cref="EasyDAClient.BrowseAccessPaths(OpcLabs.EasyOpc.ServerDescriptor,DANodeDescriptor)"/>
    internal class BrowseAccessPathsCommand : ArgumentsActionCommand<VoidObject>
    {
        /// <summary>
        /// Arguments for the usage example: a server ProgID followed by an item ID.
        /// </summary>
        public const string BasicUsageExample = "OPCLabs.KitServer.2 Simulation.Random";

        public BrowseAccessPathsCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                -1, () => VoidObject.Instance)
        {
            application.Description = "Browse and display possible access paths of a specified OPC item";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("browseAccessPaths|bap",
                app => new BrowseAccessPathsCommand(app, parentCommand));
        }

        /// <summary>
        /// Both setters reject null, so execution always sees non-null descriptors.
        /// </summary>
        public DANodeDescriptor NodeDescriptor
        {
            set { _nodeDescriptor = Always.PassThroughNonNull(value, nameof(value)); }
            get { return _nodeDescriptor; }
        }

        public ServerDescriptor ServerDescriptor
        {
            set { _serverDescriptor = Always.PassThroughNonNull(value, nameof(value)); }
            get { return _serverDescriptor; }
        }

        #region Execution

        protected override bool ExecuteCommand()
        {
            // The parent must be a TargetObjectCommand of EasyDAClient; any other parent makes
            // this cast throw.
            BrowseAccessPaths(((TargetObjectCommand<EasyDAClient>) ParentCommand).Target, ServerDescriptor,
                NodeDescriptor);
            return true;
        }

        #endregion

        /// <summary>
        /// Copies the current properties into the working fields that the argument handlers edit.
        /// </summary>
        protected override void FromDefault()
        {
            base.FromDefault();

            _currentNodeDescriptor = NodeDescriptor;
            _currentServerDescriptor = ServerDescriptor;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Parsed arguments write only the working fields; ToDefault later copies them back
            // into the properties.
            OpcCmd.Commands.Opc.OpcCommandParts.ServerDescriptor(this, () => _currentServerDescriptor,
                descriptor => _currentServerDescriptor = descriptor);

            OpcCmd.Commands.DA.DACommandParts.NodeDescriptor(this,
                () => _currentNodeDescriptor,
                descriptor => _currentNodeDescriptor = descriptor);

            RepeatCommand.AddToParent(this);

            AddUsageExample(BasicUsageExample);
        }

        /// <summary>
        /// Commits the parsed working values into the properties. A null here would throw in the
        /// setters.
        /// </summary>
        protected override void ToDefault()
        {
            base.ToDefault();

            NodeDescriptor = _currentNodeDescriptor;
            ServerDescriptor = _currentServerDescriptor;
        }

        DANodeDescriptor _currentNodeDescriptor = DANodeDescriptor.Root;
        ServerDescriptor _currentServerDescriptor = new ServerDescriptor();

        private DANodeDescriptor _nodeDescriptor = DANodeDescriptor.Root;
        private ServerDescriptor _serverDescriptor = new ServerDescriptor();

        private void BrowseAccessPaths(IEasyDAClient client, ServerDescriptor serverDescriptor,
            DANodeDescriptor nodeDescriptor)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(serverDescriptor, nameof(serverDescriptor));
            Check.RequiresNotNull(nodeDescriptor, nameof(nodeDescriptor));

            string[] accessPathArray = null;
            // When the operation fails, TryOperation handles it, and no result is set.
            if (!TryOperation(
                "Browsing access paths...",
                delegate
                {
                    accessPathArray = client.BrowseAccessPaths(serverDescriptor, nodeDescriptor);
                }))
                return;
        
            Check.AssertNotNull(accessPathArray);
            SetResultObject(accessPathArray);
        }
    }
}
