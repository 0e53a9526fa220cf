using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Navigation;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub.Configuration;
using OpcLabs.EasyOpc.UA.PubSub.Configuration.Extensions;

namespace OpcCmd.Commands.UAPubSubConfiguration;

/// <summary>
/// Gets the given published dataset element.
/// </summary>
internal class GetPublishedDataSetElementCommand : ArgumentsActionCommand<NamedObjectInFolderDescriptor>
{
    /// <summary>
    /// Creates an instance of the command.
    /// </summary>
    /// <param name="application">Application.</param>
    /// <param name="parentCommand">Parent command.</param>
    public GetPublishedDataSetElementCommand(CommandLineApplication application, CommandBase parentCommand)
        : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1, () => new NamedObjectInFolderDescriptor())
    {
        application.Description = "Get the given published dataset element";
    }

    /// <summary>
    /// Adds this command to the specified parent.
    /// </summary>
    /// <param name="parentCommand">Parent command.</param>
    public static void AddToParent(CommandBase parentCommand)
    {
        Check.RequiresNotNull(parentCommand, nameof(parentCommand));
        parentCommand.AddCommand("getPublishedDataSetElement|gpdse", app => new GetPublishedDataSetElementCommand(app, parentCommand));
    }

    protected override bool ExecuteCommand()
    {
        // CurrentArguments carries both the dataset name and its folder path, filled in by the two
        // argument callbacks.
        GetPublishedDataSetElement(((TargetObjectCommand<IUAReadOnlyPubSubConfiguration>)ParentCommand).Target, CurrentArguments);
        return true;
    }

    protected override void Reset(CommandBase parentCommand)
    {
        base.Reset(parentCommand);

        // The name and folder path are written into the same descriptor, so each callback sets
        // only its own field and leaves the other untouched.
        AddArgument("publishedDataSetName",
            "Name of the published dataset",
            (_, argument) => CurrentArguments.Name = argument.ValueNotNull());

        // The path text is parsed into its browse names; text that BrowsePath cannot parse fails
        // here, before any lookup is attempted.
        AddArgument("dataSetFolderPathString",
            "Path to the folder that contains the published dataset",
            (_, argument) => CurrentArguments.FolderPath = BrowsePath.Parse(argument.ValueNotNull()).BrowseNames);

        RepeatCommand.AddToParent(this);

        AddUsageExample(BasicUsageExample);
        // The second example extracts the DataSetMetaData member from the returned element instead
        // of printing the whole element.
        AddUsageExample("Simple --!extract DataSetMetaData");
    }

    private void GetPublishedDataSetElement(IUAReadOnlyPubSubConfiguration pubSubConfiguration, NamedObjectInFolderDescriptor publishedDataSetDescriptor)
    {
        Check.RequiresNotNull(pubSubConfiguration, nameof(pubSubConfiguration));
        Check.RequiresNotNull(publishedDataSetDescriptor, nameof(publishedDataSetDescriptor));

        UAPublishedDataSetElement publishedDataSetElement = null;
        // A failed lookup is reported by TryOperation and the method returns without a result.
        if (!TryOperation("Getting published dataset element...",
                () => publishedDataSetElement = pubSubConfiguration.GetPublishedDataSetElement(
                    publishedDataSetDescriptor.Name, publishedDataSetDescriptor.FolderPath)))
            return;

        SetResultObject(publishedDataSetElement, null);
    }

    /// <summary>
    /// Public so that other code can refer to the same basic example.
    /// </summary>
    public const string BasicUsageExample = "Simple";
}
