using System;
using System.Globalization;

using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.BaseLib.Internal;
using OpcLabs.BaseLib.Portable;
using OpcLabs.EasyOpc.AlarmsAndEvents;
using OpcLabs.CommandLine.Commands;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.EasyOpc;
using OpcLabs.EasyOpc.AlarmsAndEvents.OperationModel;
using OpcLabs.CommandLine;

namespace OpcCmd.Commands.AEClient
{
    /// <summary>
    /// Command for performing a condition acknowledge operation.
    /// </summary>
    internal class AcknowledgeConditionCommand : ArgumentsActionCommand<VoidObject>
    {
        public AcknowledgeConditionCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                -1, () => VoidObject.Instance)
        {
            application.Description = "Acknowledge a condition";
        }

        //
        // Basic Usage Examples
        //
        public const string BasicUsageExample = "--eventIndex 5";

        //
        // Options
        //

        /// <summary>
        /// Event index in the events collected during the last command.
        /// </summary>
        private int EventIndex
        {
            get => _eventIndex;
            set
            {
                // -1 is the only negative value allowed; it means the index has not been given.
                Always.Requires<ArgumentOutOfRangeException>(value >= -1, nameof(value));

                _eventIndex = value;
            }
        }

        private int _eventIndex;

        /// <summary>
        /// Acknowledger ID (identifies who is acknowledging the condition)
        /// </summary>
        private string _acknowledgerId = DefaultAcknowledgerId;

        private const string DefaultAcknowledgerId = "OpcCmd";

        /// <summary>
        /// Comment string associated with acknowledging the condition
        /// </summary>
        private string _comment = "";

        //
        // Methods
        //

        /// <summary>
        /// Adds this command as a sub-command to a parent command.
        /// </summary>
        /// <param name="parentCommand">Parent command to add this command to.</param>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, "parentCommand");

            parentCommand.AddCommand("acknowledgeCondition|ac",
                app => new AcknowledgeConditionCommand(app, parentCommand));
        }

        /// <summary>
        /// Executes the command in interactive scenario.
        /// </summary>
        /// <returns>True for success, False for failure.</returns>
        protected override bool ExecuteCommand()
        {
            var eventIndex = EventIndex;
            // -1 comes from the option reset, so the option must be given on every run of this
            // command.
            if (eventIndex == -1)
                throw new OperationException(new CustomException("Event index must be specified."));

            var parentCommand = (AEClientCommand)ParentCommand;
            Check.AssertNotNull(parentCommand);
            var client = parentCommand.Target;

            // Indexes refer to events collected by the parent client command, so a previous
            // command must have received notifications.
            var eventList = parentCommand.GetEventListAndCount().Item1;
            Check.AssertNotNull(eventList);
            // An out-of-range index only warns and still returns true, as do the other
            // unusable-event checks below, so none of them counts as a command failure.
            if (eventIndex >= eventList.Count)
            {
                GenericInteraction.Warning(ServiceProvider, $"Event index ({eventIndex}) must be less than the event list length ({eventList.Count})");
                return true;
            }

            var eventEntry = eventList[eventIndex];
            Check.AssertNotNull(eventEntry);
            // The event must have come from this command's own client object, since the
            // acknowledgement is sent through that client.
            if (eventEntry.Sender != client)
            {
                GenericInteraction.Warning(ServiceProvider, "The event does not come from this sender", eventEntry);
                return true;
            }

            var eventArgs = eventEntry.EventArgs;
            // Only notification events carry the condition data that an acknowledgement needs.
            if (!(eventArgs is EasyAENotificationEventArgs notificationEventArgs))
            {
                GenericInteraction.Warning(ServiceProvider, "The event is not 'EasyAENotificationEventArgs'", eventArgs);
                return true;
            }
            var eventData = notificationEventArgs.EventData;
            if (eventData == null)
            {
                GenericInteraction.Warning(ServiceProvider, "The event notification does not contain event data", eventArgs);
                return true;
            }

            var serverDescriptor = notificationEventArgs.Arguments.ServerDescriptor;
            GenericInteraction.Information(ServiceProvider, "Server descriptor: ", serverDescriptor.ToString());
            GenericInteraction.Information(ServiceProvider, "Source descriptor: ", eventData.QualifiedSourceName);
            GenericInteraction.Information(ServiceProvider, "Condition name: ", eventData.ConditionName);
            GenericInteraction.Information(ServiceProvider, "Active time: ", eventData.ActiveTime.ToString(CultureInfo.CurrentCulture));
            GenericInteraction.Information(ServiceProvider, "Cookie: ", eventData.Cookie.ToString());
            GenericInteraction.Information(ServiceProvider, "Acknowledger ID: ", _acknowledgerId);
            GenericInteraction.Information(ServiceProvider, "Comment: ", _comment);
            GenericInteraction.Information(ServiceProvider);

            // Name, active time and cookie are taken unchanged from the stored notification, so
            // the acknowledgement targets that specific condition occurrence.
            AcknowledgeCondition(client, serverDescriptor, (AENodeDescriptor)eventData.QualifiedSourceName, eventData.ConditionName, eventData.ActiveTime,
                eventData.Cookie, _acknowledgerId, _comment);
            // True is returned even when the operation fails, since that failure is handled inside
            // AcknowledgeCondition.
            return true;
        }

        /// <summary>
        /// Resets options and non-required arguments of this command to their initial state.
        /// </summary>
        protected override void Reset(CommandBase? parentCommand)
        {
            base.Reset(parentCommand);

            AddOption("--acknowledgerId|-ai <string>", "Acknowledger ID (identifies who is acknowledging the condition)",
                _ => _acknowledgerId = DefaultAcknowledgerId,
                option => _acknowledgerId = option.ValueNotNull());
            AddOption("--comment|-c <string>", "Comment string associated with acknowledging the condition",
                _ => _comment = "",
                option => _comment = option.ValueNotNull());
            AddOption("--eventIndex|-ei <int32>", "Event index in the events collected during the last command.",
                _ => EventIndex = -1,
                option => EventIndex = int.Parse(option.ValueNotNull()));

            // Registered during reset, so a repeat sub-command is present each time the options
            // are rebuilt.
            RepeatCommand.AddToParent(this);

            AddUsageExample(BasicUsageExample);
        }

        /// <summary>
        /// Acknowledges a condition.
        /// </summary>
        private void AcknowledgeCondition(IEasyAEClient client, ServerDescriptor serverDescriptor, AENodeDescriptor sourceDescriptor, string conditionName,
            DateTime activeTime, long cookie, string acknowledgerId, string comment)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(serverDescriptor, nameof(serverDescriptor));
            Check.RequiresNotNull(sourceDescriptor, nameof(sourceDescriptor));
            Check.RequiresNotNull(conditionName, nameof(conditionName));
            Check.RequiresNotNull(acknowledgerId, nameof(acknowledgerId));
            Check.RequiresNotNull(comment, nameof(comment));

            // When TryOperation returns false, the success message is skipped.
            if (!TryOperation("Acknowledging condition...", () =>
                client.AcknowledgeCondition(serverDescriptor, sourceDescriptor, conditionName, activeTime, cookie, acknowledgerId, comment)
            ))
                return;

            GenericInteraction.Information(ServiceProvider, "The condition has been successfully acknowledged.");
        }
    }
}
