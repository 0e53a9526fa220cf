using System;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc;
using OpcLabs.EasyOpc.AlarmsAndEvents;
using OpcCmd.Commands.AE;
using OpcCmd.Commands.Opc;

// ReSharper disable once CheckNamespace
namespace OpcCmd.Commands.AEClient
{
    /// <summary>Get state of the specified OPC A&E condition.</summary>
    internal class GetConditionStateCommand : ArgumentsActionCommand<VoidObject>
    {
        /// <summary>Usage: Basic example</summary>
        public const string BasicUsageExample = "OPCLabs.KitEventServer.2 Simulation.ConditionState1 Simulated";

        /// <summary>
        /// Two copies of each setting are held: the public property is what the command runs with,
        /// and the "_current" field is what the command-line options read and write. ToDefault and
        /// FromDefault copy between them.
        /// </summary>
        private long[] _attributes = Array.Empty<long>();
        private string _conditionName = String.Empty;
        private long[] _currentAttributes = Array.Empty<long>();
        private string _currentConditionName = String.Empty;
        private ServerDescriptor _currentServerDescriptor = new ServerDescriptor();
        private AENodeDescriptor _currentSourceDescriptor = AENodeDescriptor.Root;
        private ServerDescriptor _serverDescriptor = new ServerDescriptor();
        private AENodeDescriptor _sourceDescriptor = AENodeDescriptor.Root;
        /// <summary>
        /// Setters reject null, so ExecuteCommand never hands a null value to the client call.
        /// </summary>
        public long[] Attributes { get => _attributes; set => _attributes = Always.PassThroughNonNull(value); }
        public string ConditionName { get => _conditionName; set => _conditionName = Always.PassThroughNonNull(value); }

        public ServerDescriptor ServerDescriptor { get => _serverDescriptor; set => _serverDescriptor = Always.PassThroughNonNull(value); }
        public AENodeDescriptor SourceDescriptor { get => _sourceDescriptor; set => _sourceDescriptor = Always.PassThroughNonNull(value); }

        /// <summary>Constructor.</summary>
        /// <param name="application">Command-line application object.</param>
        /// <param name="parentCommand">Parent command, or null if this is a top-level command.</param>
        public GetConditionStateCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application), parentCommand,
                interactiveUsage: -1, () => VoidObject.Instance)
        {
            application.Description = "Get state of the specified OPC A&E condition";
        }

        /// <summary>Adds a command of this type to a parent command as a subcommand.</summary>
        /// <param name="parentCommand">Parent command to add subcommand to.</param>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand);
            parentCommand.AddCommand("getConditionState|gcs", app => { new GetConditionStateCommand(app, parentCommand); });
        }

        /// <summary>
        /// The parent must be a TargetObjectCommand&lt;EasyAEClient&gt;; under any other parent the
        /// cast throws InvalidCastException.
        /// </summary>
        protected override bool ExecuteCommand()
        {
            GetConditionState(((TargetObjectCommand<EasyAEClient>)ParentCommand).Target,
                ServerDescriptor, SourceDescriptor, ConditionName, Attributes);
            return true;
        }

        protected override void FromDefault()
        {
            base.FromDefault();
            // The array is cloned so that an option parser writing into the stored array later
            // cannot change the attributes already set.
            _currentAttributes = (long[])Attributes.Clone();
            _currentConditionName = ConditionName;
            _currentSourceDescriptor = SourceDescriptor;
            _currentServerDescriptor = ServerDescriptor;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // The option handlers are bound to the "_current" fields, so parsing fills those
            // fields and the public properties change only through ToDefault.
            OpcCommandParts.ServerDescriptor(this,
                () => _currentServerDescriptor, descriptor => _currentServerDescriptor = descriptor);

            AECommandParts.NodeDescriptor(this,
                () => _currentSourceDescriptor, descriptor => _currentSourceDescriptor = descriptor);

            AECommandParts.ConditionName(this,
                () => _currentConditionName, name => _currentConditionName = name);

            AECommandParts.Attributes(this,
                () => _currentAttributes, attributes => _currentAttributes = attributes);

            RepeatCommand.AddToParent(this);

            AddUsageExample(BasicUsageExample);

            // The two examples name the same attributes, once in decimal and once in hex: 0xEB0003
            // = 15400963 and 0xEB0008 = 15400968.
            AddUsageExample("OPCLabs.KitEventServer.2 Simulation.ConditionState1 Simulated 15400963,15400968");
            AddUsageExample("OPCLabs.KitEventServer.2 Simulation.ConditionState1 Simulated 0xEB0003,0xEB0008");
        }

        protected override void ToDefault()
        {
            base.ToDefault();
            // The array is cloned again here so the property and the field never share one array.
            Attributes = (long[])_currentAttributes.Clone();
            ConditionName = _currentConditionName;
            SourceDescriptor = _currentSourceDescriptor;
            ServerDescriptor = _currentServerDescriptor;
        }

        private void GetConditionState(IEasyAEClient client,
            ServerDescriptor serverDescriptor, AENodeDescriptor sourceDescriptor, string conditionName, long[] attributes)
        {
            Check.RequiresNotNull(client);
            Check.RequiresNotNull(serverDescriptor);
            Check.RequiresNotNull(sourceDescriptor);
            Check.RequiresNotNull(conditionName);
            Check.RequiresNotNull(attributes);
            // The value is assigned inside the lambda, so it stays null when TryOperation reports
            // failure; the early return keeps that null from reaching SetResultObject.
            AEConditionState conditionState = null;
            if (!TryOperation("Getting OPC A&E condition state...",
                () => conditionState = client.GetConditionState(serverDescriptor, sourceDescriptor, conditionName, attributes)))
                return;
            Check.AssertNotNull(conditionState);
            SetResultObject(conditionState);
        }
    }
}
