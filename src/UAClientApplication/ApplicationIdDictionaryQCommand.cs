using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine.Commands;
using OpcLabs.CommandLine.Interaction;
using OpcLabs.EasyOpc.UA.Application;

using JetBrains.Annotations;
using static System.FormattableString;

using static OpcLabs.BaseLib.Internal.VoidObject;
using static OpcLabs.BaseLib.RedundantQualifierMethods;

namespace OpcCmd.Commands.UAClientApplication;

/// <summary>
/// Subcommand of a client-application target command; takes no arguments, so its argument type is
/// VoidObject and the factory always yields the shared Instance.
/// </summary>
internal class ApplicationIdDictionaryQCommand : ArgumentsActionCommand<VoidObject>
{
    public ApplicationIdDictionaryQCommand([NotNull] CommandLineApplication application, [NotNull] CommandBase parentCommand)
        : base(Check.PassThroughNonNull(application), parentCommand, () => Instance)
    {
        application.Description = "[GDS] Display application IDs for each GDS endpoint";
    }

    public static void AddToParent([NotNull] CommandBase parentCommand)
    {
        parentCommand.AddCommand("applicationIdDictionary?|aid?", app => new ApplicationIdDictionaryQCommand(app, parentCommand));
    }

    public const string BasicUsageExample = "";

    protected override void Initialize()
    {
        base.Initialize();

        // Only the table view exposes a key column width; other interactions keep their own
        // layout. Capping at 32 keeps long endpoint keys from crowding out the ID column.
        if (ViewSequenceInteraction is GenericInteractionTableViewSequenceInteraction viewSequenceInteraction)
        {
            viewSequenceInteraction.Parameters.MaximumKeyColumnWidth = 32;
        }
    }

    protected override bool ExecuteCommand()
    {
        // Assumes the parent is a TargetObjectCommand over IEasyUAClientApplication; any other
        // parent throws InvalidCastException here.
        ApplicationIdDictionaryQuery(((TargetObjectCommand<IEasyUAClientApplication>)ParentCommand).Target);
        return true;
    }

    protected override void Reset()
    {
        base.Reset();

        AddUsageExample(BasicUsageExample);
    }

    private void ApplicationIdDictionaryQuery([NotNull] IEasyUAClientApplication clientApplication)
    {
        SetResultObject(clientApplication.ApplicationIdDictionary);
    }
}
