using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.Opc;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Threading.Utilities;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc;
using OpcLabs.EasyOpc.DataAccess;
using OpcLabs.EasyOpc.DataAccess.Extensions;
using OpcLabs.EasyOpc.DataAccess.OperationModel;
using OpcCmd.Commands.DA;

namespace OpcCmd.Commands.DAClient.WaitForItemValue
{
    #region Classes

    /// <summary>
    /// Implements a command operating on
    /// the <see cref="OpcLabs.EasyOpc.DataAccess.IEasyDAClient.WaitForItemValue(OpcLabs.EasyOpc.DataAccess.OperationModel.DAItemGroupArguments,int)"/>
    /// method of the <see cref="EasyDAClient"/>.
    /// </summary>
    internal class WaitForItemValueCommand : ArgumentsActionCommand<DAItemGroupArguments>
    {
        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="parentCommand"></param>
        public WaitForItemValueCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                _noTimeout, () => new DAItemGroupArguments
                {
                    GroupParameters = IEasyDAClientExtension2.DefaultWaitGroupParameters,
                })
        {
            application.Description = "Monitor an item until data is available";
        }

        #endregion

        #region Public Types Methods

        /// <summary>
        /// Adds this command into a command parent.
        /// </summary>
        /// <param name="parentCommand">The parent command to add this command to.</param>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("waitForItemValue|wfiv",
                app => { new WaitForItemValueCommand(app, parentCommand); });
        }

        /// <summary>
        /// Gets the target <see cref="OpcLabs.EasyOpc.DataAccess.IEasyDAClient"/>.
        /// </summary>
        public IEasyDAClient Client
        {
            get { return ((DAClientCommand) ParentCommand).Target; }
        }

        /// <summary>
        /// Gets the wait timeout in milliseconds.
        /// </summary>
        public int Timeout { get; private set; } = _noTimeout;

        #endregion

        #region Nonpublic Methods

        /// <inheritdoc/>
        protected override bool ExecuteCommand()
        {
            // The single-item path waits on CurrentArguments, unlike the multiple command, which
            // copies Arguments.
            WaitForItemValue(((DAClientCommand) ParentCommand).Target, CurrentArguments, Timeout);

            // Success
            return true;
        }

        /// <inheritdoc/>
        protected override void Evaluate()
        {
            base.Evaluate();
            // Without the option, Timeout stays at -1, the no-timeout value; int.Parse throws on
            // text that is not a 32-bit integer.
            if (TimeoutCommandOption.HasValue())
                Timeout = int.Parse(TimeoutCommandOption.ValueNotNull());
        }

        /// <summary>
        /// Calls the <see cref="IEasyDAClient.WaitForItemValue(OpcLabs.EasyOpc.DataAccess.OperationModel.DAItemGroupArguments,int)"/>
        /// method on the supplied object.
        /// </summary>
        protected virtual void WaitForItemValue(IEasyDAClient client, DAItemGroupArguments itemGroupArguments,
            int millisecondsTimeout)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(itemGroupArguments, nameof(itemGroupArguments));

            object value = null;

            if (TryOperation(
                "Waiting for item value...", () =>
                    {
                        // millisecondsTimeout of -1 is passed as is, which means waiting with no
                        // timeout.
                        value = client.WaitForItemValue(itemGroupArguments, millisecondsTimeout);
                    }))
                SetResultObject(value);
        }

        /// <inheritdoc/>
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Each descriptor option reads and writes CurrentArguments, so parsed values land in
            // the arguments that ExecuteCommand passes on.
            this.ServerDescriptor(() => CurrentArguments.ServerDescriptor,
                d => CurrentArguments.ServerDescriptor = d);
            this.ItemDescriptor(false, () => CurrentArguments.ItemDescriptor,
                d => CurrentArguments.ItemDescriptor = d);
            this.GroupParameters(() => CurrentArguments.GroupParameters,
                d => CurrentArguments.GroupParameters = d);

            // The help text is built while Timeout is still -1, so it shows the no-timeout default
            // rather than a value given on the command line.
            TimeoutCommandOption = Application.OptionNotNull("--timeout|-t <int32>",
                "Wait timeout (milliseconds) (default " + TimeoutUtilities.TimeoutToString(Timeout) + ")",
                CommandOptionType.SingleValue);

            RepeatCommand.AddToParent(this); // "repeat"

            // The "multiple" subcommand reads Client, Arguments and Timeout from this command by
            // casting its parent.
            MultipleCommand.AddToParent(this); // "multiple"

            base.AddUsageExample(BasicUsageExample);

            base.AddUsageExample("OPCLabs.KitServer.2 Demo.Unreliable --timeout 5000");
        }

        /// <summary>
        /// -1 marks that no timeout was given, both as the initial Timeout and as the value passed
        /// into the base constructor.
        /// </summary>
        private const int _noTimeout = -1;

        private CommandOption TimeoutCommandOption { get; set; }

        #endregion

        #region Public Constants

        /// <summary>
        /// Basic usage example.
        /// </summary>
        public const string BasicUsageExample = @"OPCLabs.KitServer.2 Demo.Unreliable";

        #endregion
    }

    #endregion
}
