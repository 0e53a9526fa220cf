using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Navigation;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub.Configuration;
using OpcLabs.EasyOpc.UA.PubSub.Configuration.Extensions;

namespace OpcCmd.Commands.UAPubSubConfiguration
{
    /// <summary>
    /// Command that fetches the source element of a published dataset, identified by its name and
    /// containing folder path.
    /// </summary>
    internal class GetPublishedDataSetSourceElementCommand : ArgumentsActionCommand<NamedObjectInFolderDescriptor>
    {
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand(
                "getPublishedDataSetSourceElement|gpdsse",
                app =>
                {
                    new GetPublishedDataSetSourceElementCommand(app, parentCommand);
                });
        }

        public GetPublishedDataSetSourceElementCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(application: Check.PassThroughNonNull(application, nameof(application)),
                parentCommand: parentCommand, interactiveUsage: -1,
                createArgumentsFunction: () => new NamedObjectInFolderDescriptor())
        {
            application.Description = "Get the source element for a given published dataset";
        }

        protected override bool ExecuteCommand()
        {
            GetPublishedDataSetSourceElement(pubSubConfiguration: ((TargetObjectCommand<IUAReadOnlyPubSubConfiguration>)ParentCommand).Target, CurrentArguments);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            
            // The dataset name goes into Name and the folder path string is parsed into browse
            // names for FolderPath.
            AddArgument(name: "publishedDataSetName",
                description: "Name of the published dataset",
                evaluateFunction: (_, argument) => CurrentArguments.Name = argument.ValueNotNull());
            AddArgument(name: "dataSetFolderPathString",
                description: @"Path to the folder that contains the published dataset",
                evaluateFunction: (_, argument) =>
                    CurrentArguments.FolderPath = BrowsePath.Parse(argument.ValueNotNull()).BrowseNames);
            RepeatCommand.AddToParent(this);
        }

        private void GetPublishedDataSetSourceElement(IUAReadOnlyPubSubConfiguration pubSubConfiguration,
            NamedObjectInFolderDescriptor publishedDataSetDescriptor)
        {
            Check.RequiresNotNull(pubSubConfiguration, nameof(pubSubConfiguration));
            // Only the descriptor itself is checked here; its Name and FolderPath are passed on to
            // the lookup as they are.
            Check.RequiresNotNull(publishedDataSetDescriptor, nameof(publishedDataSetDescriptor));

            UAPublishedDataSetSourceElement? publishedDataSetSourceElement = null;
            if (!TryOperation("Getting published dataset source element...",
                () =>
                {
                    publishedDataSetSourceElement = pubSubConfiguration.GetPublishedDataSetSourceElement(
                        publishedDataSetDescriptor.Name, publishedDataSetDescriptor.FolderPath);
                })) return;
                // Set only when TryOperation succeeded and the element was assigned.
                SetResultObject(publishedDataSetSourceElement!);
        }
    }
}
