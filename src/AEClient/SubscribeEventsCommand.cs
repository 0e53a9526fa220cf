using System;
using System.Reflection;

using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.AlarmsAndEvents;
using OpcLabs.EasyOpc.AlarmsAndEvents.OperationModel;
using OpcCmd.Commands.AE;
using OpcCmd.Commands.Opc;

namespace OpcCmd.Commands.AEClient
{
    /// <summary>A command that subscribes to events.</summary>
    internal class SubscribeEventsCommand : ArgumentsActionCommand<AEEventsSubscriptionArguments>
    {
        /// <summary>Basic usage example.</summary>
        public const string BasicUsageExample = @"OPCLabs.KitEventServer.2";

        /// <summary>
        /// Provides information about <see cref="IEasyAEClient.Notification"/> event.
        /// </summary>
        private static readonly EventInfo NotificationEventInfo = typeof(IEasyAEClient).GetEvent(@"Notification");

        /// <summary>
        /// Creates a new instance of this command.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="parentCommand"></param>
        public SubscribeEventsCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1,
                () => new AEEventsSubscriptionArguments { SubscriptionParameters = { NotificationRate = 1000 } })
        {
            // The default arguments set a notification rate of 1000 milliseconds, before any
            // option can change it.
            application.Description = "Subscribe to OPC A&E events";
        }

        /// <summary>
        /// Adds an instance of this command to a parent command.
        /// </summary>
        /// <param name="parentCommand"></param>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("subscribeEvents|se", app => { new SubscribeEventsCommand(app, parentCommand); });
        }

        /// <summary>
        /// These overrides name the Notification event of IEasyAEClient as the one this command
        /// reports, the same event captured in NotificationEventInfo.
        /// </summary>
        public override Type DefaultEventDeclaringType => typeof(IEasyAEClient);
        public override string DefaultEventName => @"Notification";
        public override bool GeneratesEvents => true;

        /// <summary>
        /// Executes the command.
        /// </summary>
        protected override bool ExecuteCommand()
        {
            ExecuteSubscribeEvents(((AEClientCommand)ParentCommand).Target, CurrentArguments);
            return true;
        }

        /// <summary>
        /// Subscribes to events.
        /// </summary>
        protected virtual int SubscribeEvents(IEasyAEClient client, AEEventsSubscriptionArguments eventsSubscriptionArguments)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(eventsSubscriptionArguments, nameof(eventsSubscriptionArguments));

            SubscribePrologMessage(@"Subscribing OPC A&E events");
            // The returned handle is the only way to unsubscribe later, so it is printed and
            // passed on to UnsubscribeEvents.
            var subscriptionHandle = client.SubscribeEvents(eventsSubscriptionArguments, ClientOnNotification);
            GenericInteraction.Information(ServiceProvider, "Handle: ", subscriptionHandle.ToString());
            return subscriptionHandle;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            OpcCommandParts.ServerDescriptor(this, () => CurrentArguments.ServerDescriptor,
                descriptor => CurrentArguments.ServerDescriptor = descriptor);
            AECommandParts.SubscriptionParameters(this, () => CurrentArguments.SubscriptionParameters,
                parameters => CurrentArguments.SubscriptionParameters = parameters);
            // bool.Parse accepts only "true" or "false", case-insensitively; any other text throws
            // a FormatException.
            AddOption("--refreshWhenActive|-rwa <bool>", $"Refresh when Active (default {CurrentArguments.RefreshWhenActive})",
                (_, option) => CurrentArguments.RefreshWhenActive = bool.Parse(option.ValueNotNull()));
            AddUsageExample(BasicUsageExample);
            AddUsageExample(@"OPCLabs.KitEventServer.2 -sqn ""Simulation.Regular (1 s)""");
            AddUsageExample(@"OPCLabs.KitEventServer.2 -sqn Simulation.ConditionState1");
            // In a non-interactive run a wait subcommand is added so the subscription stays alive
            // long enough to receive events before the process ends.
            if (!IsInteractive)
                WaitCommand.AddToParent(this);
        }

        /// <summary>
        /// Unsubscribes events.
        /// </summary>
        protected virtual void UnsubscribeEvents(IEasyAEClient client, int handle)
        {
            Check.RequiresNotNull(client, nameof(client));

            // Event output is suppressed before unsubscribing, so notifications that still arrive
            // are not printed during teardown.
            SuppressEventOutput();
            // The lock on the interaction provider keeps this message from mixing with output from
            // notification threads.
            lock (InteractionProvider)
                GenericInteraction.Information(ServiceProvider, "Unsubscribing events (handle ", handle.ToString(), @")...");
            client.UnsubscribeEvents(handle);
        }

        /// <summary>
        /// Handles the client's Notification event.
        /// </summary>
        private void ClientOnNotification(object sender, EasyAENotificationEventArgs eventArgs)
        {
            Check.RequiresNotNull(sender, nameof(sender));
            Check.RequiresNotNull(eventArgs, nameof(eventArgs));

            // Notifications arrive on client threads; AddEvent queues them for output with the
            // cached event info.
            AddEvent(NotificationEventInfo, sender, eventArgs);
        }

        /// <summary>
        /// Executes the SubscribeEvents method.
        /// </summary>
        private void ExecuteSubscribeEvents(IEasyAEClient client,
            AEEventsSubscriptionArguments eventsSubscriptionArguments)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(eventsSubscriptionArguments, nameof(eventsSubscriptionArguments));

            // ExecuteSynchronously pairs the subscribe step with its unsubscribe step, which
            // receives the handle the subscription returned.
            ExecuteSynchronously(
                () => SubscribeEvents(client, eventsSubscriptionArguments),
                handle => UnsubscribeEvents(client, handle));
        }
    }
}
