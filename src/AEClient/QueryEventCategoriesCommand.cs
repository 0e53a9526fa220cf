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
    /// <summary>Query event categories supported by the server.</summary>
    internal class QueryEventCategoriesCommand : ArgumentsActionCommand<VoidObject>
    {
        /// <summary>Usage: Basic example</summary>
        public const string BasicUsageExample = "OPCLabs.KitEventServer.2";

        /// <summary>
        /// EventTypes defaults to a newly constructed AEEventType, which is what the query uses
        /// when no --eventTypes option is given.
        /// </summary>
        private AEEventType _eventTypes = new AEEventType();
        private AEEventType _currentEventTypes = new AEEventType();
        private ServerDescriptor _currentServerDescriptor = new ServerDescriptor();
        private ServerDescriptor _serverDescriptor = new ServerDescriptor();
        public AEEventType EventTypes { get => _eventTypes; set => _eventTypes = Always.PassThroughNonNull(value); }
        public ServerDescriptor ServerDescriptor { get => _serverDescriptor; set => _serverDescriptor = Always.PassThroughNonNull(value); }

        /// <summary>Constructor.</summary>
        /// <param name="application">Command-line application object.</param>
        /// <param name="parentCommand">Parent command, or null if this is a top-level command.</param>
        public QueryEventCategoriesCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application), parentCommand,
                interactiveUsage: -1, () => VoidObject.Instance)
        {
            application.Description = "Query event categories supported by the server";
        }

        /// <summary>Adds a command of this type to a parent command as a subcommand.</summary>
        /// <param name="parentCommand">Parent command to add subcommand to.</param>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand);
            parentCommand.AddCommand("queryEventCategories|qec", app => { new QueryEventCategoriesCommand(app, parentCommand); });
        }

        /// <summary>
        /// The parent must be a TargetObjectCommand&lt;EasyAEClient&gt;; the cast throws under any
        /// other parent.
        /// </summary>
        protected override bool ExecuteCommand()
        {
            QueryEventCategories(((TargetObjectCommand<EasyAEClient>)ParentCommand).Target,
                ServerDescriptor, EventTypes);
            return true;
        }

        protected override void FromDefault()
        {
            base.FromDefault();
            // The server descriptor is copied by reference, so the parser and the property share
            // one object; AEEventType is an enum, so the event types are copied by value.
            _currentEventTypes = EventTypes;
            _currentServerDescriptor = ServerDescriptor;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            OpcCommandParts.ServerDescriptor(this,
                () => _currentServerDescriptor, descriptor => _currentServerDescriptor = descriptor);

            // Event types are an option rather than a positional argument, given as --eventTypes
            // or -et with values separated by commas, as the usage examples show.
            AECommandParts.EventTypes(this,
                () => _currentEventTypes, type => _currentEventTypes = type);

            RepeatCommand.AddToParent(this);

            AddUsageExample(BasicUsageExample);
            AddUsageExample("OPCLabs.KitEventServer.2 --eventTypes Simple");
            AddUsageExample("OPCLabs.KitEventServer.2 -et Condition,Tracking");
        }

        protected override void ToDefault()
        {
            base.ToDefault();
            EventTypes = _currentEventTypes;
            ServerDescriptor = _currentServerDescriptor;
        }

        private void QueryEventCategories(IEasyAEClient client,
            ServerDescriptor serverDescriptor, AEEventType eventTypes)
        {
            Check.RequiresNotNull(client);
            Check.RequiresNotNull(serverDescriptor);
            Check.RequiresNotNull(eventTypes);
            AECategoryElementCollection categoryElementCollection = null;
            // The collection is assigned only when the client call completes; on failure
            // TryOperation returns false and the method returns before setting a result.
            if (!TryOperation("Querying OPC A&E event categories...",
                () => categoryElementCollection = client.QueryEventCategories(serverDescriptor, eventTypes)))
                return;
            Check.AssertNotNull(categoryElementCollection);
            SetResultObject(categoryElementCollection);
        }
    }
}
