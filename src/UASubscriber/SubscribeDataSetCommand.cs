using System;
using System.Collections.Generic;
using System.Linq;

using JetBrains.Annotations;

using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Identification;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub;
using OpcLabs.EasyOpc.UA.PubSub.Internal;
using OpcLabs.EasyOpc.UA.PubSub.OperationModel;
using static OpcLabs.BaseLib.Interaction.Extensions.IGenericInteractionExtension;

namespace OpcCmd.Commands.UASubscriber
{
    #region Class SubscribeDataSetCommand

    /// <summary>
    /// A class that performs a dataset subscription.
    /// </summary>
    internal class SubscribeDataSetCommand : SubscribeDataSetCommandBase<UADataSetHeader>
    {
        /// <summary>
        /// Basic usage example showing the minimum needed to run the command.
        /// </summary>
        public const string BasicUsageExample = "opc.udp://239.0.0.1:4840";

        /// <summary>
        /// The long name for the command.
        /// </summary>
        public const string LongCommandName = "subscribeDataSet";

        /// <summary>
        /// Command option that says whether to output fields by Id.
        /// </summary>
        private CommandOption OutputFieldsByIdCommandOption { get; set; }

        /// <summary>
        /// This method returns a string containing examples of usage of this command.
        /// </summary>
        /// <param name="prefix">The prefix.</param>
        /// <returns>String containing examples of usage of this command.</returns>
        public static string GetUsageExamples(string prefix)
        {
            // The prefix is placed before every example line, so callers pass the full command
            // path followed by a space.
            Always.RequiresNotNull(prefix, nameof(prefix));

            return
$@"
Subscribe to an OPC UA PubSub dataset, specifying physical parameters:
  {prefix}opc.udp://239.0.0.1:4840
  {prefix}opc.udp://224.0.0.22 -dswi 62541
  {prefix}-cru opc.udp://239.0.0.1:4840 !wait 01:00
  {prefix}opc.udp://239.0.0.1:4840 -pi [UInt16]30
  {prefix}opc.udp://239.0.0.1:4840 --OriginPattern 192.168.*
  {prefix}opc.eth://FF-FF-FF-FF-FF-FF -pi [UInt16]30
  {prefix}mqtt://mqtt-broker.example opcuademo/uadp/none
  {prefix}mqtt://mqtt-broker.example opcuademo/uadp/none -dswi 4 -!op View=[ViewOptions]Cls
  {prefix}mqtt://mqtt-broker.example opcuademo/json -ctpn MqttJson
  {prefix}mqtt://mqtt-broker.example #
  {prefix}mqtt://mqtt-broker.example # --DistinctHeadersOnly !wait Infinite
  {prefix}mqtt://mqtt-broker.example # -a OriginStatistics,DataSetHeaderStatistics
Subscribe to an OPC UA PubSub dataset, specifying logical parameters (and resolving them first):
  {prefix}-rpfru http://publisher-configs.example/UADemoPublisher/UADemoPublisher-PublicDemo.uabinary -pdsn Simple
  {prefix}-rpeu opc.tcp://192.168.0.85:4840 -cn UDP1 -wgn WriterGroupStatic -dswn WriterSimple
  {prefix}-rpeu opc.tcp://192.168.0.50:4842 -pdsn ""PublishedDataSet #1""
  {prefix}-rpfru unified_automation_cpp.bin -cn UDP1 -wgn WriterGroupDynamic -dswn WriterAllTypes
";
        }

        /// <summary>
        /// Gets the aggregate algorithm names.
        /// </summary>
        /// <value>
        /// The aggregate algorithm names.
        /// </value>
        [NotNull]
        protected override PropertyOrFieldNamedValues AggregateAlgorithmNamedValues { get; } = new PropertyOrFieldNamedValues(
            UADataSetHeaderAggregateAlgorithms.Instance,
            typeof(UADataSetHeaderAggregateAlgorithms),
            typeof(OpcLabs.BaseLib.Algorithms.Internal.ISequenceAggregateAlgorithm<UADataSetHeader, float, object>)
        );

        /// <summary>
        /// Gets the default aggregate algorithm names.
        /// </summary>
        /// <value>
        /// The default aggregate algorithm names.
        /// </value>
        protected override HashSet<string> DefaultAggregateAlgorithmNames => new HashSet<string>
        {
            nameof(UADataSetHeaderAggregateAlgorithms.DataSetHeaderStatistics),
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="SubscribeDataSetCommand"/> class.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="parentCommand">The parent command.</param>
        public SubscribeDataSetCommand([NotNull] CommandLineApplication application,
            [NotNull] CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                -1, () => new UASubscribeDataSetArguments())
        {
            // The description goes onto the application passed in, so it appears in this
            // subcommand's help.
            application.Description = "Subscribe to a dataset and display incoming messages";
        }

        /// <summary>
        /// Adds the command to the specified parent.
        /// </summary>
        /// <param name="parentCommand">The parent command.</param>
        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            // Registers both the long name and the short alias sds; a new command object is built
            // when the framework invokes the callback.
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("subscribeDataSet|sds",
                app =>
                {
                    // The command object is not stored here; the callback only has to create it
                    // for the given application.
                    new SubscribeDataSetCommand(app, parentCommand);
                });
        }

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
            // The base evaluation handles the shared subscribe options before the field-output
            // flag is read.
            base.Evaluate();

            // If the option is present, set the flag according to its value
            if (OutputFieldsByIdCommandOption?.HasValue()??false)
                _outputFieldsById = true;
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
            // The base usage text is followed by the same examples that the uaSubscriber parent
            // shows.
            Always.RequiresNotNull(prefix, nameof(prefix));

            return
                base.MakeUsageExamples(prefix) + @"
Usage examples:
" + GetUsageExamples(prefix);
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
            // The base reset adds the aggregate and distinct-header options, so this command's
            // option is added after them.
            base.Reset(parentCommand);

            // This option has no value; its presence alone switches output to field Ids in
            // Evaluate.
            OutputFieldsByIdCommandOption = Application.OptionNotNull("--OutputFieldsById|-ofbi",
                "Output dataset fields by their dataset field Id",
                CommandOptionType.NoValue);
        }

        /// <summary>
        /// Performs the subscribe operation.
        /// </summary>
        /// <param name="subscribeDataSetArguments">The subscribe dataset arguments.</param>
        /// <returns>Subscription handle.</returns>
        protected override int Subscribe(UASubscribeDataSetArguments subscribeDataSetArguments)
        {
            // The returned handle is the one that Unsubscribe later gets back.
            Check.RequiresNotNull(subscribeDataSetArguments, nameof(subscribeDataSetArguments));

            // SubscriberOnDataSetMessage is passed as the callback, so it runs on the subscriber's
            // thread and not the command's.
            SubscribePrologMessage("Subscribing dataset");
            var dataSetHandle = Subscriber.SubscribeDataSet(subscribeDataSetArguments, SubscriberOnDataSetMessage);
            GenericInteraction.Information(ServiceProvider, "Dataset handle: ", dataSetHandle.ToString());
            return dataSetHandle;
        }

        /// <summary>
        /// Unsubscribes the given subscription.
        /// </summary>
        /// <param name="handle">The subscription handle.</param>
        protected override void Unsubscribe(int handle)
        {
            // Suppress output of events that arrive while unsubscribing.
            SuppressEventOutput();

            // The other thread will still be pushing callbacks for some seconds into this code,
            // when we are already inside Ctrl+C interrupt, which means the other thread is also inside this command's code.
            // We make sure our prints are complete before resuming "normal" call flow of
            // the other thread.
            lock (InteractionProvider)
            {
                // Printing under the InteractionProvider lock keeps this line from being mixed
                // into a dataset printout that is still in progress.
                GenericInteraction.Information(ServiceProvider, "Unsubscribing dataset (dataset handle ", handle.ToString(), @")...");
            }

            // Callbacks can still arrive after this call starts; SuppressEventOutput above keeps
            // them silent.
            Subscriber.UnsubscribeDataSet(handle);
        }

        /// <summary>
        /// The "output fields by their Id?" flag.
        /// </summary>
        private bool _outputFieldsById;

        /// <summary>
        /// DataSet callback on data changes for the current DataSet subscription.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="eventArgs">DataSet callback arguments</param>
        //Note: This code uses several locks - for screen output as well as DataSetHeader statistics. Be careful if you want to use/modify it, to avoid deadlocks.
        private void SubscriberOnDataSetMessage(
            [NotNull] object sender,
            [NotNull] EasyUADataSetMessageEventArgs eventArgs)
        {
            // Callbacks arrive on the subscriber thread, so the header copy below keeps the
            // library's instance separate from the one stored in the distinct set.
            Check.RequiresNotNull(sender, nameof(sender));
            Check.RequiresNotNull(eventArgs, nameof(eventArgs));

            // Accumulate DataSetHeader statistics
            var dataSetHeader = eventArgs.DataSetHeader;
            // Messages without a dataset header skip the statistics but can still print field
            // data.
            if (dataSetHeader != null)
            {
                // Work with a copy of the dataset header.
                var safeDataSetHeader = new UADataSetHeader(dataSetHeader);

                // Process PubSub header
                OnPubSubHeader(safeDataSetHeader);
            }

            // In distinct-header mode, header tracking above is the only work done for each
            // message.
            if (DistinctHeadersOnly)
                return;

            // The other thread will still be pushing callbacks for some seconds into this code,
            // when we are already inside Ctrl+C interrupt, which means the other thread is also inside this command's code.
            // We make sure our prints are complete before resuming "normal" call flow of
            // the other thread.
            lock (InteractionProvider)
            {
                // This is an empty line before dataset output, to improve readability.
                if ((Format >= CommandStandardFormat.Basic) &&
                    IsEventOutputAllowed(false))
                {
                    // Empty line before the output.
                    GenericInteraction.Information(ServiceProvider);
                }

                // When AddEvent reports failure, nothing more is printed for this message,
                // including its field data.
                var addEventSucceeded = AddEvent(DataSetMessageEventInfo, sender, eventArgs);

                // Returning inside the lock still releases it, because lock is compiled to
                // try/finally.
                if (!addEventSucceeded)
                    return;

                // Below the Basic format only the event line is printed, and the field data is
                // left out.
                if (Format < CommandStandardFormat.Basic)
                    return;

                // Data
                {
                    // This block runs under the output lock, so lines from two messages cannot
                    // interleave.
                    var dataSetData = eventArgs.DataSetData;
                    // Messages without data, such as ones that report only status, end here after
                    // the event line.
                    if (dataSetData != null)
                    {
                        // Extract all data at once (making a snapshot of it), to be sure
                        // we are outputting a consistent picture.
                        var resultObject = _outputFieldsById
                            ? dataSetData.FieldDataDictionaryById?.GetOrderedAssociations().ToList()
                            : (object)dataSetData.FieldDataDictionary.GetOrderedAssociations().ToList();
                        // When output by Id is selected and the message carries no Id dictionary,
                        // resultObject is null and is passed as null.
                        OutputResult(resultObject, _outputFieldsById ? "Field data by Id" : "Field data");
                    }
                }
            }
        }
    }

    #endregion // Class SubscribeDataSetCommand
}
