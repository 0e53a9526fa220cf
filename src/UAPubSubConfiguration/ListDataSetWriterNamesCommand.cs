using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Collections.Specialized;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.PubSub.Configuration;
using OpcLabs.EasyOpc.UA.PubSub.Configuration.Extensions;

namespace OpcCmd.Commands.UAPubSubConfiguration;

/// <summary>
/// Lists names of dataset writers on the specified connection and writer group.
/// </summary>
internal class ListDataSetWriterNamesCommand : ArgumentsActionCommand<string[]>
{
    /// <summary>
    /// Creates an instance of the command.
    /// </summary>
    /// <param name="application">Application.</param>
    /// <param name="parentCommand">Parent command.</param>
    public ListDataSetWriterNamesCommand(CommandLineApplication application, CommandBase parentCommand)
        : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1, () => new [] {"",""})
    {
        application.Description = "List names of dataset writers on the specified connection and writer group";
    }

    /// <summary>
    /// Adds this command to the specified parent.
    /// </summary>
    /// <param name="parentCommand">Parent command.</param>
    public static void AddToParent(CommandBase parentCommand)
    {
        Check.RequiresNotNull(parentCommand, nameof(parentCommand));
        parentCommand.AddCommand("listDataSetWriterNames|ldswn", app => new ListDataSetWriterNamesCommand(app, parentCommand));
    }

    protected override bool ExecuteCommand()
    {
        // Index 0 holds the connection name and index 1 the writer group name, in the order the
        // arguments are declared in Reset.
        ListDataSetWriterNames(((TargetObjectCommand<IUAReadOnlyPubSubConfiguration>)ParentCommand).Target, CurrentArguments[0], CurrentArguments[1]);
        return true;
    }

    protected override void Reset(CommandBase parentCommand)
    {
        base.Reset(parentCommand);

        // Writes into slot 0 of the existing array; the array must already have two elements,
        // which the default factory guarantees.
        AddArgument("connectionName",
            "Name of the PubSub connection",
            (_, argument) => { CurrentArguments[0] = argument.ValueNotNull(); });

        // Writes into slot 1, matching the second positional argument.
        AddArgument("writerGroupName",
            "Name of the writer group",
            (_, argument) => { CurrentArguments[1] = argument.ValueNotNull(); });

        RepeatCommand.AddToParent(this);
    }

    private void ListDataSetWriterNames(IUAReadOnlyPubSubConfiguration pubSubConfiguration, string pubSubConnectionName, string writerGroupName)
    {
        Check.RequiresNotNull(pubSubConfiguration, nameof(pubSubConfiguration));
        Check.RequiresNotNull(pubSubConnectionName, nameof(pubSubConnectionName));
        Check.RequiresNotNull(writerGroupName, nameof(writerGroupName));

        StringCollection dataSetWriterNames = null;
        // A failure is reported by TryOperation and leaves no result object.
        if (!TryOperation("Listing dataset writer names...",
                () => dataSetWriterNames = pubSubConfiguration.ListDataSetWriterNames(pubSubConnectionName, writerGroupName)))
            return;

        SetResultObject(dataSetWriterNames, null);
    }
}
