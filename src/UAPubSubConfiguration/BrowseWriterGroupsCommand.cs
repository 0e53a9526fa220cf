using System.Collections.ObjectModel;

using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub.Configuration;
using OpcLabs.EasyOpc.UA.PubSub.Configuration.Extensions;

namespace OpcCmd.Commands.UAPubSubConfiguration;

/// <summary>
/// Browses writer groups on the specified PubSub connection.
/// </summary>
internal class BrowseWriterGroupsCommand : ArgumentsActionCommand<string>
{
    /// <summary>
    /// Creates an instance of the command.
    /// </summary>
    /// <param name="application">Application.</param>
    /// <param name="parentCommand">Parent command.</param>
    public BrowseWriterGroupsCommand(CommandLineApplication application, CommandBase parentCommand)
        : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1, () => string.Empty)
    {
        application.Description = "Browse writer groups on the specified connection";
    }

    /// <summary>
    /// Adds this command to the specified parent.
    /// </summary>
    /// <param name="parentCommand">Parent command.</param>
    public static void AddToParent(CommandBase parentCommand)
    {
        Check.RequiresNotNull(parentCommand, nameof(parentCommand));
        parentCommand.AddCommand("browseWriterGroups|bwg", app => new BrowseWriterGroupsCommand(app, parentCommand));
    }

    protected override bool ExecuteCommand()
    {
        // The parent command is assumed to be a TargetObjectCommand over a read-only PubSub
        // configuration; registering this command under any other parent makes the cast throw.
        BrowseWriterGroups(((TargetObjectCommand<IUAReadOnlyPubSubConfiguration>)ParentCommand).Target, CurrentArguments);
        return true;
    }

    protected override void Reset(CommandBase parentCommand)
    {
        base.Reset(parentCommand);

        // The callback replaces the whole argument value with the connection name, so a value left
        // from an earlier run does not carry over.
        AddArgument("connectionName",
            "Name of the PubSub connection",
            (_, argument) => CurrentArguments = argument.ValueNotNull());

        RepeatCommand.AddToParent(this);
    }

    private void BrowseWriterGroups(IUAReadOnlyPubSubConfiguration pubSubConfiguration, string pubSubConnectionName)
    {
        Check.RequiresNotNull(pubSubConfiguration, nameof(pubSubConfiguration));
        Check.RequiresNotNull(pubSubConnectionName, nameof(pubSubConnectionName));

        KeyedCollection<string, UAWriterGroupElement> writerGroupElements = null;
        // When the browse fails, TryOperation reports it and the method returns without setting a
        // result, so no partial output is produced.
        if (!TryOperation("Browsing write groups...",
                () => writerGroupElements = pubSubConfiguration.BrowseWriterGroups(pubSubConnectionName)))
            return;

        // The keyed collection is handed on as the command's output as is, with nothing filtered
        // or reordered.
        SetResultObject(writerGroupElements, null);
    }
}
