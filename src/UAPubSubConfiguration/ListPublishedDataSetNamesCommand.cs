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
/// Lists names of published datasets in the given dataset folder.
/// </summary>
internal class ListPublishedDataSetNamesCommand : ArgumentsActionCommand<StringCollection>
{
    /// <summary>
    /// Creates an instance of the command.
    /// </summary>
    /// <param name="application">Application.</param>
    /// <param name="parentCommand">Parent command.</param>
    public ListPublishedDataSetNamesCommand(CommandLineApplication application, CommandBase parentCommand)
        : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1, () => new StringCollection())
    {
        application.Description = "List names of published datasets in given dataset folder";
    }

    /// <summary>
    /// Adds this command to the specified parent.
    /// </summary>
    /// <param name="parentCommand">Parent command.</param>
    public static void AddToParent(CommandBase parentCommand)
    {
        Check.RequiresNotNull(parentCommand, nameof(parentCommand));
        parentCommand.AddCommand("listPublishedDataSetNames|lpdsn", app => new ListPublishedDataSetNamesCommand(app, parentCommand));
    }

    protected override void Evaluate()
    {
        base.Evaluate();
        // Option presence is captured after parsing so that ExecuteCommand uses the value given
        // for this run.
        _recursive = RecursiveCommandOption.HasValue();
    }

    protected override bool ExecuteCommand()
    {
        // Passes the folder path and whether subfolders are to be included.
        ListPublishedDataSetNames(((TargetObjectCommand<IUAReadOnlyPubSubConfiguration>)ParentCommand).Target, CurrentArguments, _recursive);
        return true;
    }

    protected override void Reset(CommandBase parentCommand)
    {
        base.Reset(parentCommand);

        // The argument's parsed browse names replace the default empty collection.
        AddArgument("dataSetFolderPathString",
            "Path to the folder that contains the published dataset",
            (_, argument) => CurrentArguments = BrowsePath.Parse(argument.ValueNotNull()).BrowseNames);

        // Presence of -r alone enables recursion, since the option takes no value.
        RecursiveCommandOption = Application.OptionNotNull("--recursive|-r", "Also return datasets from subfolders, recursively",
            CommandOptionType.NoValue);

        RepeatCommand.AddToParent(this);
    }

    private void ListPublishedDataSetNames(IUAReadOnlyPubSubConfiguration pubSubConfiguration, IReadOnlyList<string> dataSetFolderPath, bool recursive)
    {
        Check.RequiresNotNull(pubSubConfiguration, nameof(pubSubConfiguration));
        Check.RequiresNotNull(dataSetFolderPath, nameof(dataSetFolderPath));

        StringCollection publishedDataSetNames = null;
        // A failure is reported by TryOperation and the early return skips setting a result.
        if (!TryOperation("Listing published dataset names...",
                () => publishedDataSetNames = pubSubConfiguration.ListPublishedDataSetNames(dataSetFolderPath, recursive)))
            return;

        SetResultObject(publishedDataSetNames, null);
    }

    /// <summary>
    /// Set in Evaluate and read in ExecuteCommand.
    /// </summary>
    private bool _recursive;

    private CommandOption RecursiveCommandOption { get; set; }
}
