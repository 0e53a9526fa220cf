using System;

using JetBrains.Annotations;

using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction.Extensions;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub;
using OpcLabs.EasyOpc.UA.PubSub.OperationModel;

namespace OpcCmd.Commands.UASubscriber
{
    #region Class SubscribeDataSetFieldCommand

    /// <summary>
    /// A command that subscribes to a dataset field.
    /// </summary>
    internal class SubscribeDataSetFieldCommand : SubscribeCommandBase
    {
        /// <summary>
        /// These examples are fixed text, unlike the dataset command's, so they ignore the prefix
        /// given to MakeUsageExamples.
        /// </summary>
        public static readonly string UsageExamples = @"
Subscribe to a dataset field, specifying physical parameters:
  OpcCmd uaSubscriber subscribeDataSetField -cru opc.udp://239.0.0.1 -pi [UInt64]31 -dswi 3 -fn #99
  OpcCmd uaSubscriber subscribeDataSetField mqtt://mqtt-broker.example -bqn opcuademo/uadp/none -pi [String]32 -dswi 3 -fn #99

Subscribe to a dataset field, specifying logical parameters (and resolving them first):
  OpcCmd uaSubscriber subscribeDataSetField -rpfru unified_automation_cpp.bin -cn UDP1 -wgn WriterGroupDynamic -dswn WriterAllTypes -fn FloatValue
";

        /// <summary>
        /// Command option for the dataset field Id.
        /// </summary>
        private CommandOption DataSetFieldIdCommandOption { get; set; }

        /// <summary>
        /// Command option for the field name (or "#index").
        /// </summary>
        private CommandOption FieldNameCommandOption { get; set; }

        /// <summary>
        /// The name of the event corresponding to reporting of dataset field messages.
        /// </summary>
        public const string DataSetFieldEventName = "DataSetField";

        /// <summary>
        /// Initializes a new instance of the <see cref="SubscribeDataSetFieldCommand"/> class.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="parentCommand">The parent command.</param>
        public SubscribeDataSetFieldCommand([NotNull] CommandLineApplication application, 
            [NotNull] CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
              -1,
              () => new UASubscribeDataSetArguments())
        {
            // Only the description is set here; options are added later in Reset.
            application.Description = "Subscribe to a dataset field and displays incoming data";
        }

        /// <summary>
        /// Adds the command to the specified parent.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        public static void AddToParent(CommandBase parentCommand)
        {
            // Registers the long name and the short alias sdsf under the uaSubscriber command.
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("subscribeDataSetField|sdsf",
                app =>
                {
                    // The command object is built in the framework's callback and is not kept by
                    // this method.
                    new SubscribeDataSetFieldCommand(app, parentCommand);
                });
        }

        /// <summary>
        /// Gets the type of the default event declaring.
        /// </summary>
        /// <value>
        /// The type of the default event declaring.
        /// </value>
        public override Type DefaultEventDeclaringType => typeof(IEasyUASubscriber);

        /// <summary>
        /// Gets the name of the default event.
        /// </summary>
        /// <value>
        /// The name of the default event.
        /// </value>
        public override string DefaultEventName => DataSetFieldEventName;

        /// <summary>
        /// Gets the subscriber.
        /// </summary>
        /// <value>
        /// The subscriber.
        /// </value>
        protected override IEasyUASubscriber Subscriber => ((UASubscriberCommand)ParentCommand).Target;

        /// <summary>
        /// Method to implement particular actions of evaluating option values.
        /// </summary>
        /// <remarks>
        /// Nothing to evaluate if this method is not overridden.
        /// </remarks>
        protected override void Evaluate()
        {
            // The base evaluation fills the subscribe arguments before the field descriptor is
            // completed.
            base.Evaluate();

            // Guid.Parse throws FormatException on text that is not a GUID, which ends the
            // evaluation of this command.
            if (DataSetFieldIdCommandOption.HasValue())
                _dataSetFieldDescriptor.DataSetFieldId = Guid.Parse(DataSetFieldIdCommandOption.ValueNotNull());

            // When both options are given, the descriptor carries both an Id and a name; otherwise
            // the name stays at its default of #0.
            if (FieldNameCommandOption.HasValue())
                _dataSetFieldDescriptor.Name = FieldNameCommandOption.ValueNotNull();
        }

        /// <summary>
        /// Makes the usage examples.
        /// </summary>
        /// <param name="prefix">The prefix.</param>
        /// <returns>System.String.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="prefix"/> is <see langword="null" />.</exception>
        [NotNull]
        protected override string MakeUsageExamples([NotNull] string prefix)
        {
            // The prefix is checked but not used, because UsageExamples already contains full
            // command lines.
            Always.RequiresNotNull(prefix, nameof(prefix));

            // Unlike SubscribeDataSetCommand, the base usage text is not included here.
            return Environment.NewLine + @"Usage examples:" + Environment.NewLine + UsageExamples;
        }

        /// <summary>
        /// Method that resets the state.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        /// <remarks>
        /// Resets the state to what it was right after the command was created.
        /// </remarks>
        protected override void Reset(CommandBase parentCommand)
        {
            // The help text below reads the descriptor's current name, so it shows the default #0.
            base.Reset(parentCommand);

            // The value is only parsed in Evaluate, so a malformed GUID is not caught during
            // option parsing.
            DataSetFieldIdCommandOption = Application.OptionNotNull("--DataSetFieldId|-dsfi <guid>",
                "Dataset field Id",
                CommandOptionType.SingleValue);

            // A leading # selects a field by its index instead of by name.
            FieldNameCommandOption = Application.OptionNotNull("--FieldName|-fn <name>",
                "Field name (or \"#<index>\", default \"" + _dataSetFieldDescriptor.Name + "\")",
                CommandOptionType.SingleValue);
        }

        /// <summary>
        /// Performs the subscribe operation.
        /// </summary>
        /// <param name="subscribeDataSetArguments">The subscribe dataset arguments.</param>
        /// <returns>Subscription handle.</returns>
        protected override int Subscribe(UASubscribeDataSetArguments subscribeDataSetArguments)
        {
            // Subscribes to one field selected by _dataSetFieldDescriptor instead of to the whole
            // dataset.
            Check.RequiresNotNull(subscribeDataSetArguments, nameof(subscribeDataSetArguments));

            // The descriptor is passed when subscribing, so options evaluated later do not affect
            // this subscription.
            SubscribePrologMessage("Subscribing dataset field");
            var dataSetFieldHandle = Subscriber.SubscribeDataSetField(subscribeDataSetArguments,
                _dataSetFieldDescriptor,
                SubscriberOnDataSetFieldMessage);
            // This handle is the one that Unsubscribe later gets back.
            GenericInteraction.Information(ServiceProvider, "Field handle: ", dataSetFieldHandle.ToString());
            return dataSetFieldHandle;
        }

        /// <summary>
        /// Unsubscribes the given subscription.
        /// </summary>
        protected override void Unsubscribe(int handle)
        {
            // Unlike the dataset command, output is not suppressed here, so late field callbacks
            // may still print.
            GenericInteraction.Information(ServiceProvider, "Unsubscribing dataset field (field handle ", handle.ToString(), ")...");
            // Callbacks already in progress may finish after this call.
            Subscriber.UnsubscribeDataSetField(handle);
        }

        /// <summary>
        /// The dataset field to subscribe to.
        /// </summary>
        private readonly UADataSetFieldDescriptor _dataSetFieldDescriptor = "#0";

        /// <summary>
        /// DataSet Field callback on value change for the current dataset field subscription.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="eventArgs">DataSet callback arguments</param>
        private void SubscriberOnDataSetFieldMessage([NotNull] object sender,
            [NotNull] EasyUADataSetFieldMessageEventArgs eventArgs)
        {
            // There is no header tracking here; each field message is only recorded as an event.
            Check.RequiresNotNull(sender, nameof(sender));
            Check.RequiresNotNull(eventArgs, nameof(eventArgs));

            // Events are recorded under the DataSetField name, so they can be told apart from
            // whole dataset messages.
            AddEvent(DataSetMessageEventInfo, DataSetFieldEventName, sender, eventArgs);
        }
    }

    #endregion // Class SubscribeDataSetFieldCommand
}
