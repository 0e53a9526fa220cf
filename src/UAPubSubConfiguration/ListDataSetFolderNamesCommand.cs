using System.Collections.Generic;

using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Collections.Specialized;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Navigation;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub.Configuration;
using OpcLabs.EasyOpc.UA.PubSub.Configuration.Extensions;

namespace OpcCmd.Commands.UAPubSubConfiguration;

/// <summary>
/// List the names of the dataset folders on the given level.
/// </summary>
internal class ListDataSetFolderNamesCommand : ArgumentsActionCommand<StringCollection>
{
    /// <summary>
    /// Creates an instance of the command.
    /// </summary>
    /// <param name="application">Application.</param>
    /// <param name="parentCommand">Parent command.</param>
    public ListDataSetFolderNamesCommand(CommandLineApplication application, CommandBase parentCommand)
        : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1, () => new StringCollection())
    {
        application.Description = "List names of dataset folders in the configuration";
    }

    /// <summary>
    /// Adds this command to the specified parent.
    /// </summary>
    /// <param name="parentCommand">Parent command.</param>
    public static void AddToParent(CommandBase parentCommand)
    {
        Check.RequiresNotNull(parentCommand, nameof(parentCommand));
        parentCommand.AddCommand("listDataSetFolderNames|ldsfn", app => new ListDataSetFolderNamesCommand(app, parentCommand));
    }

    protected override bool ExecuteCommand()
    {
        // CurrentArguments is the parsed folder path; by default it is an empty collection.
        ListDataSetFolderNames(((TargetObjectCommand<IUAReadOnlyPubSubConfiguration>)ParentCommand).Target, CurrentArguments);
        return true;
    }

    protected override void Reset(CommandBase parentCommand)
    {
        base.Reset(parentCommand);

        // The path text is parsed into browse names, and the parsed list replaces the default
        // empty collection as the folder path.
        AddArgument("dataSetFolderPathString",
            "Path to the folder that contains the published dataset",
            (_, argument) => CurrentArguments = BrowsePath.Parse(argument.ValueNotNull()).BrowseNames);

        RepeatCommand.AddToParent(this);
    }

    private void ListDataSetFolderNames(IUAReadOnlyPubSubConfiguration pubSubConfiguration, IReadOnlyList<string> dataSetFolderPath)
    {
        Check.RequiresNotNull(pubSubConfiguration, nameof(pubSubConfiguration));
        // An empty path is still non-null and passes this check, so the listing runs on the level
        // it denotes.
        Check.RequiresNotNull(dataSetFolderPath, nameof(dataSetFolderPath));

        StringCollection dataSetFolderNames = null;
        // If listing fails, TryOperation reports it and the method returns without output.
        if (!TryOperation("Listing dataset folder names...",
                () => dataSetFolderNames = pubSubConfiguration.ListDataSetFolderNames(dataSetFolderPath)))
            return;

        SetResultObject(dataSetFolderNames, null);
    }
}
