using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine.Commands;
using OpcLabs.CommandLine.Interaction;
using OpcLabs.EasyOpc.UA.Application;

namespace OpcCmd.Commands.UAClientServerApplication;

/// <summary>
/// Takes no arguments; the VoidObject default only satisfies the generic argument type.
/// </summary>
internal class ApplicationIdDictionaryQCommand : ArgumentsActionCommand<VoidObject>
{
    public const string BasicUsageExample = "";

    public ApplicationIdDictionaryQCommand(CommandLineApplication application, CommandBase parentCommand)
        : base(
            application: application.PassThroughNonNull(nameof(application)),
            parentCommand: parentCommand,
            interactiveUsage: null,
            createArgumentsFunction: () => VoidObject.Instance
        )
    {
        application.Description = "[GDS] Display application IDs for each GDS endpoint";
    }

    public static void AddToParent(CommandBase parentCommand)
    {
        // Sanity
        Check.RequiresNotNull(parentCommand, nameof(parentCommand));

        parentCommand.AddCommand("applicationIdDictionary?|aid?", app => new ApplicationIdDictionaryQCommand(app, parentCommand));
    }

    protected override void Initialize()
    {
        base.Initialize();

        // Only the table view has a key column to limit; other view kinds are left as they are.
        if (ViewSequenceInteraction is GenericInteractionTableViewSequenceInteraction genericInteractionTableViewSequenceInteraction)
            genericInteractionTableViewSequenceInteraction.Parameters.MaximumKeyColumnWidth = 32;
    }

    protected override bool ExecuteCommand()
    {
        ApplicationIdDictionaryQuery(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target);
        return true;
    }

    protected override void Reset(CommandBase parentCommand)
    {
        base.Reset(parentCommand);
        AddUsageExample(BasicUsageExample);
    }

    private void ApplicationIdDictionaryQuery(IEasyUAClientServerApplication clientApplication)
    {
        // Sanity
        Check.RequiresNotNull(clientApplication, nameof(clientApplication));

        // The whole dictionary is handed to the result view; an empty dictionary simply shows no
        // rows.
        SetResultObject(clientApplication.ApplicationIdDictionary);
    }
}
