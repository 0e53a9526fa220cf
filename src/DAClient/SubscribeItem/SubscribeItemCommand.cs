// ReSharper disable All

using System;
using System.Reflection;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.DataAccess;
using OpcLabs.EasyOpc.DataAccess.OperationModel;
using OpcLabs.EasyOpc.OperationModel;
using OpcCmd.Commands.DA;
using OpcCmd.Commands.Opc;
using JetBrains.Annotations;
// ReSharper enable All

namespace OpcCmd.Commands.DAClient.SubscribeItem
{
    /// <summary>
    /// Command operating on a DA client.
    /// </summary>
    internal class SubscribeItemCommand : ArgumentsActionCommand<DAItemGroupArguments>
    {
        #region Constructors and Destructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="application">Command line application object.</param>
        /// <param name="parentCommand">Parent command.</param>
        public SubscribeItemCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                -1, () => new DAItemGroupArguments() { GroupParameters = 1000 })
        {
            // The description set here is the help text shown for this command.
            application.Description = "Subscribe to changes of an item";
        }

        #endregion // Constructors and Destructors

        #region Public Class Methods

        /// <summary>
        /// Add an instance of the command to the parent command.
        /// </summary>
        /// <param name="parentCommand">Parent command.</param>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            // Registers the command under the name "subscribeItem" with the alias "si"; the
            // factory runs only when the parent builds its subcommands.
            parentCommand.AddCommand("subscribeItem|si", app => new SubscribeItemCommand(app, parentCommand));
        }

        #endregion // Public Class Methods

        #region Public Properties

        /// <summary>
        /// Assumes the parent is always a DAClientCommand; any other parent makes this cast throw
        /// InvalidCastException.
        /// </summary>
        public IEasyDAClient Client => ((DAClientCommand) ParentCommand).Target;

        /// <summary>
        /// The usage examples below are built from this value.
        /// </summary>
        public const string BasicUsageExample = "OPCLabs.KitServer.2 Demo.Ramp";

        #endregion // Public Properties

        #region Public Overrides - DefaultEventDeclaringType

        public override Type DefaultEventDeclaringType => typeof(IEasyDAClient);

        #endregion // Public Overrides - DefaultEventDeclaringType

        #region Public Overrides - DefaultEventName

        /// <summary>
        /// This name must match the event looked up by reflection in ItemChangedEventInfo; change
        /// both together.
        /// </summary>
        public override string DefaultEventName => "ItemChanged";

        #endregion // Public Overrides - DefaultEventName

        #region Public Overrides - GeneratesEvents

        /// <summary>
        /// Reports that this command produces events, which the base class collects through
        /// AddEvent.
        /// </summary>
        public override bool GeneratesEvents => true;

        #endregion // Public Overrides - GeneratesEvents

        #region Protected Overrides

        protected override bool ExecuteCommand()
        {
            ExecuteSubscribeItem(Client, CurrentArguments);
            // Returning true reports that the command ran; any failure surfaces from the subscribe
            // or unsubscribe calls instead.
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Options are registered on every reset, so each reset rebinds them to the fresh
            // CurrentArguments.
            OpcCommandParts.ServerDescriptor(this,
                () => CurrentArguments.ServerDescriptor, descriptor => CurrentArguments.ServerDescriptor = descriptor);

            // The requested data type is an option only here, unlike in readItem, where it is also an argument.
            DACommandParts.ItemDescriptor(this, withRequestedDataTypeArgument: false,
                () => CurrentArguments.ItemDescriptor, descriptor => CurrentArguments.ItemDescriptor = descriptor);

            // Binds the group parameters, which default to 1000 in the arguments factory given to
            // the constructor.
            DACommandParts.GroupParameters(this,
                () => CurrentArguments.GroupParameters, parameters => CurrentArguments.GroupParameters = parameters);

            AddUsageExample(BasicUsageExample);
            // The trailing number in these examples is taken by the group parameters argument.
            AddUsageExample($@"{BasicUsageExample} 200");
            AddUsageExample($@"{BasicUsageExample} 1000 -rdt I4");
            AddUsageExample(@"http://opcxml.demo-this.com/XmlDaSampleServer/Service.asmx ""Dynamic/Analog Types/Double""");

            // The wait subcommand is offered only outside interactive mode.
            if (!IsInteractive)
                WaitCommand.AddToParent(this);

            MultipleCommand.AddToParent(this);
        }

        #endregion

        #region Protected Virtual Methods

        /// <summary>
        /// Subscribe item
        /// </summary>
        protected virtual int SubscribeItem(IEasyDAClient client, DAItemGroupArguments itemGroupArguments)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(itemGroupArguments, nameof(itemGroupArguments));

            SubscribePrologMessage(@"Subscribing item");
            // The handle returned here is what UnsubscribeItem later needs to end this
            // subscription.
            int itemHandle =  client.SubscribeItem(itemGroupArguments, ClientOnItemChanged);
            // Indicating it is here because otherwise, there would be no visual confirmation that the subscription has been made.
            GenericInteraction.Information(ServiceProvider, "Item handle: ", itemHandle.ToString());
            // The caller keeps this handle and passes it to UnsubscribeItem.
            return itemHandle;
        }

        /// <summary>
        /// Unsubscribe item
        /// </summary>
        protected virtual void UnsubscribeItem(IEasyDAClient client, int handle)
        {
            Check.RequiresNotNull(client, nameof(client));

            // Event output is suppressed before unsubscribing, so changes still arriving while
            // unsubscribing are not printed after the message below.
            SuppressEventOutput();
            // Locks the interaction provider so this message is not interleaved with output from
            // event handlers on other threads.
            lock (InteractionProvider)
            {
                GenericInteraction.Information(ServiceProvider, @"Unsubscribing item (item handle ", handle.ToString(),
                    @")...");
            }

            client.UnsubscribeItem(handle);
        }

        #endregion // Protected Methods

        #region Event Handlers

        private void ClientOnItemChanged(object sender, EasyDAItemChangedEventArgs eventArgs)
        {
            Check.RequiresNotNull(sender, nameof(sender));
            Check.RequiresNotNull(eventArgs, nameof(eventArgs));

            // Hands the change to the base class together with the cached reflection info for the
            // ItemChanged event.
            AddEvent(ItemChangedEventInfo, sender, eventArgs);
        }

        #endregion // Event Handlers

        #region Private Methods

        private void ExecuteSubscribeItem(IEasyDAClient client, DAItemGroupArguments itemGroupArguments)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(itemGroupArguments, nameof(itemGroupArguments));

            // The first delegate subscribes and yields the handle, and the second receives that
            // same handle to unsubscribe when execution ends.
            ExecuteSynchronously(
                () => SubscribeItem(client, itemGroupArguments), 
                (handle) => UnsubscribeItem(client, handle));
        }

        #endregion // Private Methods

        #region Private Class Fields

        /// <summary>
        /// Resolved once per type; it is null if IEasyDAClient has no event named "ItemChanged".
        /// </summary>
        private static readonly EventInfo ItemChangedEventInfo = typeof(IEasyDAClient).GetEvent(@"ItemChanged");

        #endregion // Private Class Fields
    }
}
