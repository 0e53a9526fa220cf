using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Administration;
using OpcLabs.EasyOpc.UA.Application;

using JetBrains.Annotations;
using static System.FormattableString;

using static OpcLabs.BaseLib.Internal.VoidObject;

namespace OpcCmd.Commands.UAClientApplication;

/// <summary>
/// Shows information from the application manifest; takes no arguments.
/// </summary>
internal class GetApplicationManifestCommand : ArgumentsActionCommand<VoidObject>
{
    public GetApplicationManifestCommand([NotNull] CommandLineApplication application, [NotNull] CommandBase parentCommand)
        : base(Check.PassThroughNonNull(application), parentCommand, () => Instance)
    {
        application.Description = "Display information from the application manifest";
    }

    public static void AddToParent([NotNull] CommandBase parentCommand)
    {
        parentCommand.AddCommand("getApplicationManifest|gam", app => new GetApplicationManifestCommand(app, parentCommand));
    }

    public const string BasicUsageExample = "";

    protected override bool ExecuteCommand()
    {
        GetApplicationManifest(((TargetObjectCommand<IEasyUAClientApplication>)ParentCommand).Target);
        return true;
    }

    protected override void Reset()
    {
        base.Reset();

        AddUsageExample(BasicUsageExample);
    }

    private void GetApplicationManifest([NotNull] IEasyUAClientApplication clientApplication)
    {
        UAApplicationManifest? applicationManifest = null;
        // The result of TryOperation is ignored, so execution continues after a failure.
        TryOperation("Getting application manifest...",
            () => applicationManifest = clientApplication.GetApplicationManifest());

        // After a failed operation, null is passed as the result object.
        SetResultObject(applicationManifest);
    }
}
