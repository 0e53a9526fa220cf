using System;
using System.Reflection;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Extensions.Internal;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.BaseLib.Utilities.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub;
using OpcLabs.EasyOpc.UA.PubSub.OperationModel;
using OpcLabs.EasyOpc.UA.PubSub.Services;
using OpcLabs.EasyOpc.UA.PubSub.Services.OperationModel;
using OpcLabs.BaseLib.Algorithms.Internal;
using OpcLabs.BaseLib.Identification;
using OpcLabs.EasyOpc.UA.PubSub.Internal;
using McMaster.Extensions.CommandLineUtils;

namespace OpcCmd.Commands.UASubscriber.GetService.UAPubSubSniffer
{
    /// <summary>
    /// The "subscribeCapture" command.
    /// </summary>
    internal class SubscribeCaptureCommand : SubscribeDataSetCommandBase<UACaptureHeader>
    {
        /// <summary>
        /// Basic usage example.
        /// </summary>
        public const string BasicUsageExample = "mqtt://pubsub-broker.example #";

        /// <summary>
        /// The long command name.
        /// </summary>
        public const string LongCommandName = "subscribeCapture";

        /// <summary>
        /// The description of the aggregate algorithms.
        /// </summary>
        protected override PropertyOrFieldNamedValues AggregateAlgorithmNamedValues { get; } =
            new PropertyOrFieldNamedValues(UACaptureHeaderAggregateAlgorithms.Instance,
                typeof(UACaptureHeaderAggregateAlgorithms),
                typeof(ISequenceAggregateAlgorithm<UACaptureHeader, float, object>));

        /// <summary>
        /// Capture types filter.
        /// </summary>
        private UAPubSubCaptureTypes _captureTypes = UAPubSubCaptureTypes.AllPubSubMessages;

        /// <summary>
        /// Show full transport-level message?
        /// </summary>
        private bool _showCaptureData;

        /// <summary>
        /// Constructor.
        /// </summary>
        public SubscribeCaptureCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                -1, () => new UASubscribeDataSetArguments())
        {
            // The third base argument is passed as -1; its meaning is defined by the base class.
            application.Description = "Subscribe to traffic captures and display them";
        }

        /// <summary>
        /// Registers the command under its long name and the short alias "sc", so both spellings
        /// reach the same handler.
        /// </summary>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand($"{LongCommandName}|sc",
                app => new SubscribeCaptureCommand(app, parentCommand));
        }

        /// <inheritdoc />
        public override Type DefaultEventDeclaringType => typeof(IUAPubSubSniffer);

        /// <inheritdoc />
        public override string DefaultEventName => "Capture";

        /// <inheritdoc />
        protected override System.Collections.Generic.HashSet<string> DefaultAggregateAlgorithmNames =>
            new System.Collections.Generic.HashSet<string>(new[]
            {
                "CaptureHeaderStatistics",
            });

        /// <summary>
        /// The main object to operate on.
        /// </summary>
        protected IUAPubSubSniffer Sniffer => ((UAPubSubSnifferCommand) ParentCommand).Target;

        /// <inheritdoc />
        protected override IEasyUASubscriber Subscriber => ((UAPubSubSnifferCommand)ParentCommand).Subscriber;

        /// <inheritdoc />
        protected override void Reset(CommandBase parentCommand)
        {
            // The base parameters and options must be registered before the capture-specific ones
            // are added below.
            base.Reset(parentCommand);

            // The syntax string lists the enum names, so the help text stays in step with the
            // UAPubSubCaptureTypes members.
            CommandParameter captureTypeParameter = AddParameter("uaPubSubCaptureType",
                EnumUtilities.NameChoiceSyntaxString(typeof(UAPubSubCaptureTypes)));
            // The second parameter refers to the first, giving the help text "type[,type]..." for
            // a comma-separated list.
            CommandParameter captureTypesParameter = AddParameter("uaPubSubCaptureTypes", $"{captureTypeParameter}[,{captureTypeParameter}]...");

            // The default shown in the help text is read from the field when Reset runs, so it
            // shows the value the field holds at that moment.
            AddOption($"--CaptureTypes|-ct {captureTypesParameter}", $"Capture types filter (default={_captureTypes})", (application, option)
                => _captureTypes = ParseEnum<UAPubSubCaptureTypes>(option.ValueNotNull()));
            // A no-value switch: its presence alone turns the capture data display on, and there
            // is no way to turn it back off once set.
            AddOption("--ShowCaptureData|-scd", "Display the capture data (with transport messages)", CommandOptionType.NoValue,
                (application, option) => _showCaptureData = true);

            //
            // Usage example
            //
            AddUsageExample(BasicUsageExample);
            AddUsageExample(
                $"mqtt://pubsub-broker.example # --CaptureTypes AllPubSubMessages --DistinctHeadersOnly !wait Infinite");
            AddUsageExample($"mqtt://pubsub-broker.example # --ShowCaptureData");
            AddUsageExample($"mqtt://pubsub-broker.example # --CaptureTypes TransportMessage --ShowCaptureData");
            AddUsageExample(
                $"mqtt://pubsub-broker.example # -ct NetworkMessage -a OriginStatistics,PublisherStatistics");
            AddUsageExample($"mqtt://pubsub-broker.example # --Aggregates GroupByOrigin");
            AddUsageExample($"opc.udp://239.0.0.1:4840");
            AddUsageExample($"opc.udp://239.0.0.1:4840 --CaptureTypes AllPubSubMessages --DistinctHeadersOnly !wait Infinite");
            AddUsageExample($"opc.udp://239.0.0.1:4840 --ShowCaptureData");
            AddUsageExample($"opc.udp://239.0.0.1:4840 --CaptureTypes TransportMessage --ShowCaptureData");
        }

        /// <inheritdoc />
        protected override int Subscribe(UASubscribeDataSetArguments subscribeDataSetArguments)
        {
            Check.RequiresNotNull(subscribeDataSetArguments, nameof(subscribeDataSetArguments));

            // The prolog message is written before the sniffer call, so it appears even when
            // subscribing throws.
            SubscribePrologMessage("Subscribing capture");
            // The returned handle is the value later passed to Unsubscribe; SnifferOnCapture is
            // invoked for each capture that matches the type filter.
            int captureHandle = Sniffer.SubscribeCapture(subscribeDataSetArguments, _captureTypes, SnifferOnCapture);
            GenericInteraction.Information(ServiceProvider, "Capture handle: ", captureHandle.ToString());
            return captureHandle;
        }

        /// <inheritdoc />
        protected override void Unsubscribe(int handle)
        {
            // Event output is suppressed first, so captures still arriving during unsubscription
            // do not interleave with the message below.
            SuppressEventOutput();
            // The lock on the interaction provider keeps this message from mixing with output
            // written by other threads.
            lock (InteractionProvider)
            {
                GenericInteraction.Information(ServiceProvider, "Unsubscribing capture (capture handle ", handle.ToString(), ")...");
            }

            // The handle must be the one returned by Subscribe.
            Sniffer.UnsubscribeCapture(handle);
        }

        /// <summary>
        /// The "Capture" event declaration.
        /// </summary>
        protected static readonly EventInfo CaptureEventInfo = typeof(IUAPubSubSniffer).GetEvent("Capture");

        /// <summary>
        /// Default handler for the "Capture" event.
        /// </summary>
        /// <param name="sender">The object that raised the event.</param>
        /// <param name="eventArgs">The event data. Will be the type of <see cref="UAPubSubCaptureEventArgs"/> in this case.</param>
        private void SnifferOnCapture(object sender, UAPubSubCaptureEventArgs eventArgs)
        {
            // Both arguments are required; the handler throws instead of silently skipping a
            // malformed capture.
            Check.RequiresNotNull(sender, nameof(sender));
            Check.RequiresNotNull(eventArgs, nameof(eventArgs));

            //
            // Header event
            //
            UACaptureHeader captureHeader = eventArgs.CaptureHeader;
            // The header is always passed on, so aggregates such as CaptureHeaderStatistics count
            // every capture, including ones not listed as events.
            OnPubSubHeader(captureHeader);
 
            //
            // Capture event
            //
            if (!DistinctHeadersOnly)
                AddEvent(CaptureEventInfo, sender, eventArgs);

            //
            // Debug output in console
            //
            if (_showCaptureData)
            {
                object transportMessageObject = eventArgs.CaptureData;
                if (transportMessageObject != null)
                {
                    string typeName = transportMessageObject.GetType().Name;
                    // Strips a leading "System." from the type name, since "System." is 7
                    // characters; for example, "System.Foo" becomes "Foo".
                    if (typeName.StartsWith("System."))
                        typeName = typeName.Mid(7);
                    // Byte arrays are printed as space-separated hex; every other payload uses its
                    // ToString result.
                    if (transportMessageObject is byte[] bytes)
                        GenericInteraction.Information(ServiceProvider, typeName + ": " + ConvertUtilities.ToHexString(bytes, " "));
                    else
                        GenericInteraction.Information(ServiceProvider, typeName + ": " + transportMessageObject);
                }
            }
        }
    }
}
