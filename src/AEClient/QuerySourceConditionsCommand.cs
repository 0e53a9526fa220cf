using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc;
using OpcLabs.EasyOpc.AlarmsAndEvents;
using OpcLabs.EasyOpc.AlarmsAndEvents.AddressSpace;
using OpcCmd.Commands.AE;
using OpcCmd.Commands.Opc;

// ReSharper disable once CheckNamespace
namespace OpcCmd.Commands.AEClient
{
    /// <summary>Query event conditions associated with the specified source.</summary>
    internal class QuerySourceConditionsCommand : ArgumentsActionCommand<VoidObject>
    {
        /// <summary>Usage: Basic example</summary>
        public const string BasicUsageExample = "OPCLabs.KitEventServer.2 Simulation.ConditionState1";

        /// <summary>
        /// The "_current" fields are the ones the option parsers read and write; the public
        /// properties get their values from them only in ToDefault.
        /// </summary>
        private AENodeDescriptor _currentNodeDescriptor = AENodeDescriptor.Root;
        private ServerDescriptor _currentServerDescriptor = new ServerDescriptor();
        private AENodeDescriptor _nodeDescriptor = AENodeDescriptor.Root;
        private ServerDescriptor _serverDescriptor = new ServerDescriptor();
        /// <summary>
        /// Setters reject null, so QuerySourceConditions always gets non-null descriptors.
        /// </summary>
        public AENodeDescriptor NodeDescriptor { get => _nodeDescriptor; set => _nodeDescriptor = Always.PassThroughNonNull(value); }
        public ServerDescriptor ServerDescriptor { get => _serverDescriptor; set => _serverDescriptor = Always.PassThroughNonNull(value); }

        /// <summary>Constructor.</summary>
        /// <param name="application">Command-line application object.</param>
        /// <param name="parentCommand">Parent command, or null if this is a top-level command.</param>
        public QuerySourceConditionsCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application), parentCommand,
                interactiveUsage: -1, () => VoidObject.Instance)
        {
            application.Description = "Query event conditions associated with the specified source";
        }

        /// <summary>Adds a command of this type to a parent command as a subcommand.</summary>
        /// <param name="parentCommand">Parent command to add subcommand to.</param>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand);
            parentCommand.AddCommand("querySourceConditions|qsc", app => { new QuerySourceConditionsCommand(app, parentCommand); });
        }

        /// <summary>
        /// The parent must be a TargetObjectCommand&lt;EasyAEClient&gt;, or the cast throws.
        /// </summary>
        protected override bool ExecuteCommand()
        {
            QuerySourceConditions(((TargetObjectCommand<EasyAEClient>)ParentCommand).Target,
                ServerDescriptor, NodeDescriptor);
            return true;
        }

        protected override void FromDefault()
        {
            base.FromDefault();
            // The descriptors are copied by reference, not cloned as the attribute array is in
            // GetConditionStateCommand.
            _currentNodeDescriptor = NodeDescriptor;
            _currentServerDescriptor = ServerDescriptor;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // The server descriptor argument is registered before the node descriptor argument,
            // so it comes first on the command line.
            OpcCommandParts.ServerDescriptor(this,
                () => _currentServerDescriptor, descriptor => _currentServerDescriptor = descriptor);

            AECommandParts.NodeDescriptor(this,
                () => _currentNodeDescriptor, descriptor => _currentNodeDescriptor = descriptor);

            RepeatCommand.AddToParent(this);

            AddUsageExample(BasicUsageExample);
        }

        protected override void ToDefault()
        {
            base.ToDefault();
            NodeDescriptor = _currentNodeDescriptor;
            ServerDescriptor = _currentServerDescriptor;
        }

        private void QuerySourceConditions(IEasyAEClient client,
            ServerDescriptor serverDescriptor, AENodeDescriptor nodeDescriptor)
        {
            Check.RequiresNotNull(client);
            Check.RequiresNotNull(serverDescriptor);
            Check.RequiresNotNull(nodeDescriptor);
            // The collection stays null if TryOperation fails, and the early return keeps it from
            // being passed to SetResultObject.
            AEConditionElementCollection conditionElementCollection = null;
            if (!TryOperation("Querying OPC A&E source conditions...",
                () => conditionElementCollection = client.QuerySourceConditions(serverDescriptor,
                    nodeDescriptor))) return;
            Check.AssertNotNull(conditionElementCollection);
            SetResultObject(conditionElementCollection);
        }
    }
}
