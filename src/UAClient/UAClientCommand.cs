using System.Reflection;
using McMaster.Extensions.CommandLineUtils;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OpcCmd.Commands.UAClient.Discover;
using OpcCmd.Commands.UAClient.GetService;
using OpcCmd.Commands.UAClient.Read;
using OpcCmd.Commands.UAClient.WaitForValue;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Extensibility.Internal;
using OpcLabs.BaseLib.Extensions;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.CommandLine.Commands;
using OpcLabs.CommandLine.Commands.Plugins;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.Engine;
using OpcLabs.EasyOpc.UA.OperationModel;
using OpcLabs.EasyOpc.UA.Services;

namespace OpcCmd.Commands.UAClient
{
    //-----------------------------------------
    // opcCmd uaClient
    //-----------------------------------------
    internal class UAClientCommand : TargetObjectCommand<EasyUAClient>
    {
        private bool _connectionMonitoring;

        //-----------------------------------------
        // Initialization

        public UAClientCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application), command =>
            {
                // The factory receives this very command, so the cast always holds; the factory
                // runs after option parsing, which is why _connectionMonitoring is already set.
                UAClientCommand thisCommand = (UAClientCommand)command;
                Check.AssertNotNull(thisCommand);
                // Configuration comes from the host's service provider; Isolated keeps this
                // client's connections separate from other clients.
                EasyUAClient client = new EasyUAClient(command.ServiceProvider.GetRequiredServiceNonNull<IConfiguration>()) {Isolated = true};

                if (thisCommand._connectionMonitoring)
                {
                    // Listen to ambient condition events of the client.
                    var connectionMonitoring = client.GetRequiredServiceNonNull<IEasyUAClientConnectionMonitoring>();
                    // Subscribed only when the option was given, so without -cm no ambient
                    // condition events are produced.
                    connectionMonitoring.ServerConditionChanged += thisCommand.ClientOnServerConditionChanged;
                }

                return client;
            }, parentCommand, interactiveUsage: 0)
        {
            application.Description = "Perform OPC UA client operations";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("uaClient|uac", app => new UAClientCommand(app, parentCommand));
        }

        public EasyUAClientSharedParameters ClientSharedParameters
        {
            // These parameters are static on the engine core, so setting them affects every client
            // in the process; null is rejected.
            get => EasyUAClientCore.SharedParameters;
            set => EasyUAClientCore.SharedParameters = Always.PassThroughNonNull(value);
        }

        public override bool GeneratesAmbientEvents
        {
            // Tells the framework that ambient events will arrive only when connection monitoring
            // was enabled.
            get => _connectionMonitoring;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            // A NoValue option: presence alone sets the flag, which must happen before Target
            // creates the client.
            AddOption("--ConnectionMonitoring|-cm", "Enable condition monitoring notifications (ambient)", CommandOptionType.NoValue, (_, option) => _connectionMonitoring = option.HasValue());
            GetServiceCommand.AddToParent(this);
            ManageCommand.AddToParent(this);
            PluginsCommand.AddToParent(this, _ => Target.GetService<IPluginManagement>());
            BrowseCommand.AddToParent(this);
            CallCommand.AddToParent(this);
            CollectSoftwareInfoCommand.AddToParent(this);
            ConnectionTestCommand.AddToParent(this);
            DiscoverCommand.AddToParent(this);
            ReadCommand.AddToParent(this);
            OpcCmd.Commands.UAClient.Subscribe.SubscribeCommand.AddToParent(this);
            WaitForValueCommand.AddToParent(this);
            WriteCommand.AddToParent(this);
        }

        /// <summary>
        /// Looked up once by name; it must match the event subscribed above or AddEvent gets the
        /// wrong descriptor.
        /// </summary>
        private static readonly EventInfo ServerConditionChangedEventInfo = typeof(IEasyUAClientConnectionMonitoring).GetEvent("ServerConditionChanged");

        private void ClientOnServerConditionChanged(object sender, EasyUAServerConditionChangedEventArgs eventArgs)
        {
            Check.RequiresNotNull(sender, nameof(sender));
            Check.RequiresNotNull(eventArgs, nameof(eventArgs));
            // Forwards the server condition change as an ambient event of this command.
            AddEvent(ServerConditionChangedEventInfo, sender, eventArgs, true);
        }
    }
}
