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
/// Gets the PubSub configuration element.
/// </summary>
internal class GetPubSubConfigurationElementCommand : ArgumentsActionCommand<VoidObject>
{
    /// <summary>
    /// Creates an instance of the command.
    /// </summary>
    /// <param name="application">Application.</param>
    /// <param name="parentCommand">Parent command.</param>
    public GetPubSubConfigurationElementCommand(CommandLineApplication application, CommandBase parentCommand)
        : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, default, () => VoidObject.Instance)
    {
        application.Description = "Get the PubSub configuration element";
    }

    /// <summary>
    /// Adds this command to the specified parent.
    /// </summary>
    /// <param name="parentCommand">Parent command.</param>
    public static void AddToParent(CommandBase parentCommand)
    {
        Check.RequiresNotNull(parentCommand, nameof(parentCommand));
        parentCommand.AddCommand("getPubSubConfigurationElement|gpsce", app => new GetPubSubConfigurationElementCommand(app, parentCommand));
    }

    protected override bool ExecuteCommand()
    {
        // The parent must be a TargetObjectCommand over the read-only configuration, otherwise
        // this cast throws.
        GetPubSubConfigurationElement(((TargetObjectCommand<IUAReadOnlyPubSubConfiguration>)ParentCommand).Target);
        return true;
    }

    protected override void Reset(CommandBase parentCommand)
    {
        base.Reset(parentCommand);
        // With no arguments to declare, only the repeat subcommand is added on top of the base
        // reset.
        RepeatCommand.AddToParent(this);
    }

    private void GetPubSubConfigurationElement(IUAReadOnlyPubSubConfiguration pubSubConfiguration)
    {
        Check.RequiresNotNull(pubSubConfiguration, nameof(pubSubConfiguration));

        UAPubSubConfigurationElement pubSubConfigurationElement = null;
        // If getting the element fails, TryOperation reports it and nothing is set as the result.
        if (!TryOperation("Getting PubSub configuration element...",
                () => pubSubConfigurationElement = pubSubConfiguration.GetPubSubConfigurationElement()))
            return;

        // The element is passed on as the output unchanged, so downstream options such as extract
        // can reach into its members.
        SetResultObject(pubSubConfigurationElement, null);
    }
}
