using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub.Configuration;
using OpcLabs.EasyOpc.UA.PubSub.Configuration.Extensions;

namespace OpcCmd.Commands.UAPubSubConfiguration
{
    /// <summary>
    /// Command that fetches one dataset writer element identified by connection, writer group and
    /// dataset writer names.
    /// </summary>
    internal class GetDataSetWriterElementCommand : ArgumentsActionCommand<string[]>
    {
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand(
                "getDataSetWriterElement|gdswe",
                app =>
                {
                    new GetDataSetWriterElementCommand(app, parentCommand);
                });
        }

        public GetDataSetWriterElementCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(application: Check.PassThroughNonNull(application, nameof(application)),
                parentCommand: parentCommand, interactiveUsage: -1,
                createArgumentsFunction: () => new[] {"", "", ""})
        {
            application.Description = "Get the given dataset writer element";
        }

        protected override bool ExecuteCommand()
        {
            // Indexes 0, 1 and 2 must stay in step with the order in which the arguments are added
            // in Reset.
            GetDataSetWriterElement(pubSubConfiguration: ((TargetObjectCommand<IUAReadOnlyPubSubConfiguration>)ParentCommand).Target,
                CurrentArguments[0], CurrentArguments[1], CurrentArguments[2]);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Argument order here defines which array slot each value goes into.
            AddArgument(name: "connectionName", description: "Name of the PubSub connection",
                evaluateFunction: (_, argument) => { CurrentArguments[0] = argument.ValueNotNull(); });
            AddArgument(name: "writerGroupName", description: "Name of the writer group",
                evaluateFunction: (_, argument) => { CurrentArguments[1] = argument.ValueNotNull(); });
            AddArgument(name: "dataSetWriterGroup", description: "Name of the dataset writer",
                evaluateFunction: (_, argument) => { CurrentArguments[2] = argument.ValueNotNull(); });
            RepeatCommand.AddToParent(this);
        }

        private void GetDataSetWriterElement(IUAReadOnlyPubSubConfiguration pubSubConfiguration, string? pubSubConnectionName, string writerGroupName, string dataSetWriterName)
        {
            Check.RequiresNotNull(pubSubConfiguration, nameof(pubSubConfiguration));
            // Slots start as empty strings, so these checks do not reject an omitted argument; an
            // empty name reaches the lookup.
            Check.RequiresNotNull(pubSubConnectionName, nameof(pubSubConnectionName));
            Check.RequiresNotNull(writerGroupName, nameof(writerGroupName));
            Check.RequiresNotNull(dataSetWriterName, nameof(dataSetWriterName));

            UADataSetWriterElement? dataSetWriterElement = null;
            if (!TryOperation("Getting dataset writer element...",
                () =>
                {
                    dataSetWriterElement = pubSubConfiguration.GetDataSetWriterElement(pubSubConnectionName,
                        writerGroupName, dataSetWriterName);
                })) return;
            // Set only after a successful lookup; failure returns before this line.
            SetResultObject(dataSetWriterElement!);
        }
    }
}
