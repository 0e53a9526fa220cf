using System.Collections.ObjectModel;

using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.PubSub.Configuration;
using OpcLabs.EasyOpc.UA.PubSub.Configuration.Extensions;

namespace OpcCmd.Commands.UAPubSubConfiguration;

/// <summary>
/// Browses PubSub connections in the configuration.
/// </summary>
internal class BrowseConnectionsCommand : ArgumentsActionCommand<VoidObject>
{
    /// <summary>
    /// Creates an instance of the command.
    /// </summary>
    /// <param name="application">Application.</param>
    /// <param name="parentCommand">Parent command.</param>
    public BrowseConnectionsCommand(CommandLineApplication application, CommandBase parentCommand)
        : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, default, () => VoidObject.Instance)
    {
        application.Description = "Browse PubSub connections in the configuration";
    }

    /// <summary>
    /// Adds this command to the specified parent.
    /// </summary>
    /// <param name="parentCommand">Parent command.</param>
    public static void AddToParent(CommandBase parentCommand)
    {
        Check.RequiresNotNull(parentCommand, nameof(parentCommand));
        parentCommand.AddCommand("browseConnections|bc", app => new BrowseConnectionsCommand(app, parentCommand));
    }

    protected override bool ExecuteCommand()
    {
        // The cast assumes the parent is a TargetObjectCommand holding the configuration; any
        // other parent makes it throw.
        BrowseConnections(((TargetObjectCommand<IUAReadOnlyPubSubConfiguration>)ParentCommand).Target);
        return true;
    }

    protected override void Reset(CommandBase parentCommand)
    {
        base.Reset(parentCommand);
        // This command takes no arguments, so the repeat subcommand is the only thing added after
        // the base reset.
        RepeatCommand.AddToParent(this);
    }

    private void BrowseConnections(IUAReadOnlyPubSubConfiguration pubSubConfiguration)
    {
        Check.RequiresNotNull(pubSubConfiguration, nameof(pubSubConfiguration));

        KeyedCollection<string, UAPubSubConnectionElement> connectionElements = null;
        // A failed browse is reported by TryOperation, and the early return leaves the command
        // without a result object.
        if (!TryOperation("Browsing connections...",
                () => connectionElements = pubSubConfiguration.BrowseConnections()))
            return;

        // The whole collection of connection elements, keyed by name, becomes the command's
        // output.
        SetResultObject(connectionElements, null);
    }
}
