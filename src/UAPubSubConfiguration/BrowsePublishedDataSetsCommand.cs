using System.Collections.Generic;
using System.Collections.ObjectModel;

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
/// Browses for published datasets in the given dataset folder.
/// </summary>
internal class BrowsePublishedDataSetsCommand : ArgumentsActionCommand<StringCollection>
{
    /// <summary>
    /// Creates an instance of the command.
    /// </summary>
    /// <param name="application">Application.</param>
    /// <param name="parentCommand">Parent command.</param>
    public BrowsePublishedDataSetsCommand(CommandLineApplication application, CommandBase parentCommand)
        : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1, () => new StringCollection())
    {
        application.Description = "Browse for published datasets in given dataset folder";
    }

    /// <summary>
    /// Adds this command to the specified parent.
    /// </summary>
    /// <param name="parentCommand">Parent command.</param>
    public static void AddToParent(CommandBase parentCommand)
    {
        Check.RequiresNotNull(parentCommand, nameof(parentCommand));
        parentCommand.AddCommand("browsePublishedDataSets|bpds", app => new BrowsePublishedDataSetsCommand(app, parentCommand));
    }

    protected override void Evaluate()
    {
        base.Evaluate();
        // The flag is read during evaluation, once options are parsed, and kept for
        // ExecuteCommand, which runs after it.
        _recursive = RecursiveCommandOption.HasValue();
    }

    protected override bool ExecuteCommand()
    {
        // The folder path and the recursive flag go to the configuration together; without -r only
        // the given folder is searched.
        BrowsePublishedDataSets(((TargetObjectCommand<IUAReadOnlyPubSubConfiguration>)ParentCommand).Target, CurrentArguments, _recursive);
        return true;
    }

    protected override void Reset(CommandBase parentCommand)
    {
        base.Reset(parentCommand);

        // The parsed browse names replace the default empty collection as the folder path.
        AddArgument("dataSetFolderPathString",
            "Path to the folder that contains the published dataset",
            (_, argument) => CurrentArguments = BrowsePath.Parse(argument.ValueNotNull()).BrowseNames);

        // A no-value option: it is either present or absent, and presence alone turns recursion
        // on.
        RecursiveCommandOption = Application.OptionNotNull("--recursive|-r", "Also return datasets from subfolders, recursively",
            CommandOptionType.NoValue);

        RepeatCommand.AddToParent(this);
    }

    private void BrowsePublishedDataSets(IUAReadOnlyPubSubConfiguration pubSubConfiguration, IReadOnlyList<string> dataSetFolderPath, bool recursive)
    {
        Check.RequiresNotNull(pubSubConfiguration, nameof(pubSubConfiguration));
        Check.RequiresNotNull(dataSetFolderPath, nameof(dataSetFolderPath));

        KeyedCollection<string, UAPublishedDataSetElement> publishedDataSetElements = null;
        // When browsing fails, TryOperation reports it and no result is set.
        if (!TryOperation("Browsing published datasets...",
                () => publishedDataSetElements = pubSubConfiguration.BrowsePublishedDataSets(dataSetFolderPath, recursive)))
            return;

        SetResultObject(publishedDataSetElements, null);
    }

    /// <summary>
    /// Set in Evaluate and read in ExecuteCommand.
    /// </summary>
    private bool _recursive;

    private CommandOption RecursiveCommandOption { get; set; }
}
