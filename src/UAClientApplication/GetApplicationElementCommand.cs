using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.EasyOpc.UA.Application.Extensions;
using OpcLabs.EasyOpc.UA.Discovery;

using JetBrains.Annotations;
using static System.FormattableString;

using static OpcLabs.BaseLib.Internal.VoidObject;

namespace OpcCmd.Commands.UAClientApplication;

/// <summary>
/// Shows the application's registration information; takes no arguments.
/// </summary>
internal class GetApplicationElementCommand : ArgumentsActionCommand<VoidObject>
{
    public GetApplicationElementCommand([NotNull] CommandLineApplication application, [NotNull] CommandBase parentCommand)
        : base(Check.PassThroughNonNull(application), parentCommand, () => Instance)
    {
        application.Description = "Display application registration information";
    }

    public static void AddToParent([NotNull] CommandBase parentCommand)
    {
        parentCommand.AddCommand("getApplicationElement|gae", app => new GetApplicationElementCommand(app, parentCommand));
    }

    public const string BasicUsageExample = "";

    protected override bool ExecuteCommand()
    {
        GetApplicationElement(((TargetObjectCommand<IEasyUAClientApplication>)ParentCommand).Target);
        return true;
    }

    protected override void Reset()
    {
        base.Reset();

        AddUsageExample(BasicUsageExample);
    }

    private void GetApplicationElement([NotNull] IEasyUAClientApplication clientApplication)
    {
        UAApplicationElement? applicationElement = null;
        // The result of TryOperation is ignored here, unlike the GDS lookup.
        TryOperation("Getting application element...",
            () => applicationElement = clientApplication.GetApplicationElement());

        // When the operation fails, applicationElement stays null and null is passed as the result
        // object.
        SetResultObject(applicationElement);
    }
}
