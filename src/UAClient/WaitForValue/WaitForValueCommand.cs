using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Threading.Utilities;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.Extensions;
using OpcLabs.EasyOpc.UA.OperationModel;

namespace OpcCmd.Commands.UAClient.WaitForValue
{
    /// <summary>
    /// Command that monitors one item until a value arrives, or until the timeout expires.
    /// </summary>
    internal class WaitForValueCommand : ArgumentsActionCommand<UAMonitoredItemArguments>
    {
        public const string BasicUsageExample = "//opcua.demo-this.com:51210/UA/SampleServer nsu=http://test.org/UA/Data/;i=10221";

        /// <summary>
        /// -1 is the default; TimeoutUtilities formats it for the help text.
        /// </summary>
        public int Timeout { get; private set; } = System.Threading.Timeout.Infinite;

        public WaitForValueCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                -1, () => IEasyUAClientExtension2.DefaultWaitMonitoredItemArguments)
        {
            application.Description = "Monitor an item until data is available";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("waitForValue|wfv",
                app => { new WaitForValueCommand(app, parentCommand); });
        }

        public IEasyUAClient Client => ((UAClientCommand)ParentCommand).Target;

        protected override bool ExecuteCommand()
        {
            WaitForValue(((UAClientCommand)ParentCommand).Target, CurrentArguments, Timeout);
            return true;
        }

        protected override void Evaluate()
        {
            base.Evaluate();

            // int.Parse throws on a non-numeric option value instead of keeping the default.
            if (TimeoutCommandOption.HasValue())
                Timeout = int.Parse(TimeoutCommandOption.ValueNotNull());
        }

        // Does the actual work
        protected virtual void WaitForValue(IEasyUAClient client, UAMonitoredItemArguments monitoredItemArguments,
            int millisecondsTimeout)
        {
            Check.RequiresNotNull(client, nameof(client));
            Check.RequiresNotNull(monitoredItemArguments, nameof(monitoredItemArguments));

            object value = null;
            // A failed operation leaves the result object unset.
            if (!TryOperation("Waiting for value...", () =>
            {
                value = client.WaitForValue(monitoredItemArguments, millisecondsTimeout);
            }))
            {
                return;
            }

            SetResultObject(value);
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Binds the shared monitored item options to CurrentArguments.
            OpcCmd.Commands.UA.UACommandParts.MonitoredItemArguments(this, () => CurrentArguments);

            // The help text shows the default timeout as it stands when Reset runs.
            TimeoutCommandOption
                = Application.OptionNotNull("--timeout|-t <int32>",
                    "Wait timeout (milliseconds) (default " + TimeoutUtilities.TimeoutToString(Timeout) + ")",
                    CommandOptionType.SingleValue);

            // Repeat and multiple are subcommands of this one; multiple reads Timeout, Client and
            // Arguments from here.
            RepeatCommand.AddToParent(this);
            MultipleCommand.AddToParent(this);

            // Usage examples
            AddUsageExample(BasicUsageExample);
            AddUsageExample(BasicUsageExample + " --timeout 5000");
        }

        private CommandOption TimeoutCommandOption { get; set; }
    }
}
