using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub.Configuration;

namespace OpcCmd.Commands.UAPubSubConfiguration
{
    /// <summary>
    /// Lists the dataset writer locators for one published dataset, given by name and folder path,
    /// in the configuration held by the parent command.
    /// </summary>
    internal class ListDataSetWriterLocatorsCommand : ArgumentsActionCommand<NamedObjectInFolderDescriptor>
    {
        public ListDataSetWriterLocatorsCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1,
                () => new NamedObjectInFolderDescriptor())
        {
            application.Description = "List dataset writer locators for given published dataset";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("listDataSetWriterLocators|ldswl",
                app => { new ListDataSetWriterLocatorsCommand(app, parentCommand); });
        }

        protected override bool ExecuteCommand()
        {
            // The cast assumes the parent is a TargetObjectCommand over a read-only PubSub
            // configuration, as UAPubSubConfigurationCommand is; any other parent throws
            // InvalidCastException here.
            ListDataSetWriterLocators(((TargetObjectCommand<IUAReadOnlyPubSubConfiguration>) ParentCommand).Target, CurrentArguments);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            AddArgument("publishedDataSetName", "Name of the published dataset",
                (_, argument) => CurrentArguments.Name = argument.ValueNotNull());
            // The folder path is parsed as a browse path and only its browse names are kept, so
            // anything else the path string carries is dropped.
            AddArgument("dataSetFolderPathString", "Path to the folder that contains the published dataset",
                (_, argument) =>
                    CurrentArguments.FolderPath =
                        OpcLabs.BaseLib.Navigation.BrowsePath.Parse(argument.ValueNotNull()).BrowseNames);
            RepeatCommand.AddToParent(this);
        }

        private void ListDataSetWriterLocators(IUAReadOnlyPubSubConfiguration pubSubConfiguration,
            NamedObjectInFolderDescriptor publishedDataSetDescriptor)
        {
            Check.RequiresNotNull(pubSubConfiguration, nameof(pubSubConfiguration));
            Check.RequiresNotNull(publishedDataSetDescriptor, nameof(publishedDataSetDescriptor));

            UADataSetWriterLocator[] dataSetWriterLocators = null;
            // When TryOperation reports failure the method returns early and no result object is
            // set.
            if (!TryOperation("Listing dataset writer locators...",
                () => { dataSetWriterLocators = pubSubConfiguration.ListDataSetWriterLocators(publishedDataSetDescriptor.Name,
                        publishedDataSetDescriptor.FolderPath); }))
                return;
            SetResultObject(dataSetWriterLocators);
        }
    }
}
