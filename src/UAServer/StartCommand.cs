using System;
using System.Reflection;
using System.Threading;
using OpcLabs.BaseLib;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.OperationModel;
using OpcLabs.EasyOpc.UA.Services;
using OpcLabs.EasyOpc.UA.Services.Internal;
using OpcLabs.BaseLib.OperationModel;
using McMaster.Extensions.CommandLineUtils;

namespace OpcCmd.Commands.UAServer
{
    /// <summary>
    /// The "start" command.
    /// </summary>
    public partial class StartCommand : ActionCommand
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public StartCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Always.PassThroughNonNull(application, nameof(application)), parentCommand)
        {
            // The run time defaults to infinite, set by GetDefaultNullableExecutionTimeSpan below.
            application.Description = "Start the OPC UA server and keep it running for certain timespan";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Always.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("start", app => new StartCommand(app, parentCommand));
        }

        /// <summary>
        /// Events from IEasyUAServer are the ones displayed by default, and GeneratesEvents marks
        /// this command as producing them.
        /// </summary>
        public override Type DefaultEventDeclaringType => typeof(IEasyUAServer);

        /// <inheritdoc />
        public override bool GeneratesEvents => true;

        /// <summary>
        /// The UA server.
        /// </summary>
        public EasyUAServer Server => ((UAServerCommand) ParentCommand).Target;

        /// <inheritdoc />
        protected override bool ExecuteCommand()
        {
            // The command always reports success; any failure to start surfaces as an exception
            // from ExecuteStart.
            ExecuteStart(Server);
            return true;
        }

        /// <inheritdoc />
        protected override TimeSpan? GetDefaultNullableExecutionTimeSpan() => Timeout.InfiniteTimeSpan;

        /// <inheritdoc />
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // "sustain" is always available. "wait" is added only outside interactive mode.
            SustainCommand.AddToParent(this);
            if (!IsInteractive)
                WaitCommand.AddToParent(this);
        }

        /// <summary>
        /// The "ClientSessionConnected" event declaration.
        /// </summary>
        private static readonly EventInfo ClientSessionConnectedEventInfo =
            typeof(IEasyUAServerConnectionMonitoring).GetEvent("ClientSessionConnected");

        /// <summary>
        /// The "ClientSessionDisconnected" event declaration.
        /// </summary>
        private static readonly EventInfo ClientSessionDisconnectedEventInfo =
            typeof(IEasyUAServerConnectionMonitoring).GetEvent("ClientSessionDisconnected");

        /// <summary>
        /// Handles the <see cref="IEasyUAServerConnectionMonitoring.ClientSessionConnected"/> event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="eventArgs">The data object related to the event.</param>
        private void ServerConnectionMonitoringOnClientSessionConnected(object sender,
            EasyUAClientSessionConnectionEventArgs eventArgs)
        {
            // Each handler below requires both arguments and passes the event to AddEvent,
            // together with its reflected EventInfo, for display.
            Check.RequiresNotNull(sender, nameof(sender));
            Check.RequiresNotNull(eventArgs, nameof(eventArgs));

            AddEvent(ClientSessionConnectedEventInfo, sender, eventArgs);
        }

        /// <summary>
        /// Handles the <see cref="IEasyUAServerConnectionMonitoring.ClientSessionDisconnected"/> event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="eventArgs">The data object related to the event.</param>
        private void ServerConnectionMonitoringOnClientSessionDisconnected(object sender,
            EasyUAClientSessionConnectionEventArgs eventArgs)
        {
            Check.RequiresNotNull(sender, nameof(sender));
            Check.RequiresNotNull(eventArgs, nameof(eventArgs));

            AddEvent(ClientSessionDisconnectedEventInfo, sender, eventArgs);
        }

        /// <summary>
        /// The "AddressSpaceError" event declaration.
        /// </summary>
        private static readonly EventInfo AddressSpaceErrorEventInfo =
            typeof(EasyUAServerCore).GetEvent("AddressSpaceError");

        /// <summary>
        /// Handles the <see cref="EasyUAServerCore.AddressSpaceError"/> event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="eventArgs">The data object related to the event.</param>
        private void ServerOnAddressSpaceError(object sender, FailureEventArgs eventArgs)
        {
            Check.RequiresNotNull(sender, nameof(sender));
            Check.RequiresNotNull(eventArgs, nameof(eventArgs));

            AddEvent(AddressSpaceErrorEventInfo, sender, eventArgs);
        }

        /// <summary>
        /// The "EndpointStateChanged" event declaration.
        /// </summary>
        private static readonly EventInfo EndpointStateChangedEventInfo =
            typeof(IEasyUAServerEndpointMonitoring).GetEvent("EndpointStateChanged");

        /// <summary>
        /// Handles the <see cref="IEasyUAServerEndpointMonitoring.EndpointStateChanged"/> event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="eventArgs">The data object related to the event.</param>
        private void ServerOnEndpointStateChanged(object sender, EasyUAServerEndpointStateChangedEventArgs eventArgs)
        {
            Check.RequiresNotNull(sender, nameof(sender));
            Check.RequiresNotNull(eventArgs, nameof(eventArgs));

            AddEvent(EndpointStateChangedEventInfo, sender, eventArgs);
        }

        /// <summary>
        /// The "ClientSubscriptionCreated" event declaration.
        /// </summary>
        private static readonly EventInfo ClientSubscriptionCreatedEventInfo =
            typeof(IEasyUAServerSubscriptionMonitoring).GetEvent("ClientSubscriptionCreated");

        /// <summary>
        /// The "ClientSubscriptionDeleted" event declaration.
        /// </summary>
        private static readonly EventInfo ClientSubscriptionDeletedEventInfo =
            typeof(IEasyUAServerSubscriptionMonitoring).GetEvent("ClientSubscriptionDeleted");

        /// <summary>
        /// The "ClientSubscriptionChanged" event declaration.
        /// </summary>
        private static readonly EventInfo ClientSubscriptionChangedEventInfo =
            typeof(IEasyUAServerSubscriptionMonitoring).GetEvent("ClientSubscriptionChanged");

        /// <summary>
        /// Handles the <see cref="IEasyUAServerSubscriptionMonitoring.ClientSubscriptionChanged"/> event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="eventArgs">The data object related to the event.</param>
        private void ServerSubscriptionMonitoringOnClientSubscriptionChanged(object sender,
            EasyUAClientSubscriptionLifecycleEventArgs eventArgs)
        {
            Check.RequiresNotNull(sender, nameof(sender));
            Check.RequiresNotNull(eventArgs, nameof(eventArgs));

            AddEvent(ClientSubscriptionChangedEventInfo, sender, eventArgs);
        }

        /// <summary>
        /// Handles the <see cref="IEasyUAServerSubscriptionMonitoring.ClientSubscriptionCreated"/> event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="eventArgs">The data object related to the event.</param>
        private void ServerSubscriptionMonitoringOnClientSubscriptionCreated(object sender,
            EasyUAClientSubscriptionLifecycleEventArgs eventArgs)
        {
            Check.RequiresNotNull(sender, nameof(sender));
            Check.RequiresNotNull(eventArgs, nameof(eventArgs));

            AddEvent(ClientSubscriptionCreatedEventInfo, sender, eventArgs);
        }

        /// <summary>
        /// Handles the <see cref="IEasyUAServerSubscriptionMonitoring.ClientSubscriptionDeleted"/> event.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="eventArgs">The data object related to the event.</param>
        private void ServerSubscriptionMonitoringOnClientSubscriptionDeleted(object sender, EasyUAClientSubscriptionLifecycleEventArgs eventArgs)
        {
            Check.RequiresNotNull(sender, nameof(sender));
            Check.RequiresNotNull(eventArgs, nameof(eventArgs));

            AddEvent(ClientSubscriptionDeletedEventInfo, sender, eventArgs);
        }
    }
}
