using McMaster.Extensions.CommandLineUtils;

using OpcCmd.Commands.DA;
using OpcCmd.Commands.Opc;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.DataAccess;
using OpcLabs.EasyOpc.DataAccess.AddressSpace;

namespace OpcCmd.Commands.DAClient
{
    /// <summary>
    /// Command that browses the properties of one node on an OPC DA server and stores the
    /// collection as its result object.
    /// </summary>
    internal class BrowsePropertiesCommand: ArgumentsActionCommand<VoidObject>
    {
        public BrowsePropertiesCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1, () => VoidObject.Instance)
        {
            application.Description = "Browse and display available properties on a node";
        }

        public const string BasicUsageExample = "OPCLabs.KitServer.2 Demo.Ramp";

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("browseProperties|bp",
                app => { new BrowsePropertiesCommand(app, parentCommand); });
        }

        public DANodeDescriptor NodeDescriptor
        {
            get => _nodeDescriptor;
            set => _nodeDescriptor = Always.PassThroughNonNull(value, nameof(value));
        }

        public OpcLabs.EasyOpc.ServerDescriptor ServerDescriptor
        {
            get => _serverDescriptor;
            set => _serverDescriptor = Always.PassThroughNonNull(value, nameof(value));
        }

        protected override bool ExecuteCommand()
        {
            // The parent must be a TargetObjectCommand of EasyDAClient; any other parent makes
            // this cast throw InvalidCastException.
            BrowseProperties(((TargetObjectCommand<EasyDAClient>)ParentCommand).Target, ServerDescriptor, NodeDescriptor);
            return true;
        }

        /// <summary>
        /// Copies the applied values back into the working fields, so the next parse starts from
        /// what the last run used.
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

            // The option callbacks write only the working fields; ToDefault later copies them into
            // the public properties.
            Opc.OpcCommandParts.ServerDescriptor(this, () => _currentServerDescriptor,
                descriptor => _currentServerDescriptor = descriptor);
            DACommandParts.NodeDescriptor(this, () => _currentNodeDescriptor,
                descriptor => _currentNodeDescriptor = descriptor);
            RepeatCommand.AddToParent(this);

            AddUsageExample(BasicUsageExample);
            AddUsageExample("http://opcxml.demo-this.com/XmlDaSampleServer/Service.asmx \"Dynamic/Analog Types/Double\"");
        }

        /// <summary>
        /// The property setters reject null, so the working fields must never be set to null by a
        /// parse callback.
        /// </summary>
        protected override void ToDefault()
        {
            base.ToDefault();
            NodeDescriptor = _currentNodeDescriptor;
            ServerDescriptor = _currentServerDescriptor;
        }

        private void BrowseProperties(OpcLabs.EasyOpc.DataAccess.IEasyDAClient client,
            OpcLabs.EasyOpc.ServerDescriptor serverDescriptor, DANodeDescriptor nodeDescriptor)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(serverDescriptor, nameof(serverDescriptor));
            Check.RequiresNotNull(nodeDescriptor, nameof(nodeDescriptor));

            DAPropertyElementCollection propertyElementCollection = null;
            // When the operation fails, TryOperation returns false and no result object is set.
            if (!TryOperation("Browsing properties...", delegate
                {
                    propertyElementCollection =
                        client.BrowseProperties(serverDescriptor, nodeDescriptor);
                }))
                return;
            // A successful browse must have assigned the collection inside the delegate.
            Check.AssertNotNull(propertyElementCollection);
            SetResultObject(propertyElementCollection);
        }

        /// <summary>
        /// The node defaults to the root, so a run without a node argument browses the properties
        /// of the root.
        /// </summary>
        private DANodeDescriptor _currentNodeDescriptor = DANodeDescriptor.Root;

        private OpcLabs.EasyOpc.ServerDescriptor _currentServerDescriptor = new OpcLabs.EasyOpc.ServerDescriptor();
        private DANodeDescriptor _nodeDescriptor = DANodeDescriptor.Root;
        private OpcLabs.EasyOpc.ServerDescriptor _serverDescriptor = new OpcLabs.EasyOpc.ServerDescriptor();
    }
}
