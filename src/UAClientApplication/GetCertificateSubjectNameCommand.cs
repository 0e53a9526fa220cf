using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.EasyOpc.UA.Application.Extensions;

using JetBrains.Annotations;
using static System.FormattableString;

using static OpcLabs.BaseLib.Internal.VoidObject;

namespace OpcCmd.Commands.UAClientApplication;

/// <summary>
/// Shows the distinguished name of the certificate subject; takes no arguments.
/// </summary>
internal class GetCertificateSubjectNameCommand : ArgumentsActionCommand<VoidObject>
{
    public GetCertificateSubjectNameCommand([NotNull] CommandLineApplication application, [NotNull] CommandBase parentCommand)
        : base(Check.PassThroughNonNull(application), parentCommand, () => Instance)
    {
        application.Description = "Display certificate subject distinguished name";
    }

    public static void AddToParent([NotNull] CommandBase parentCommand)
    {
        parentCommand.AddCommand("getCertificateSubjectName|gcsn", app => new GetCertificateSubjectNameCommand(app, parentCommand));
    }

    public const string BasicUsageExample = "";

    protected override bool ExecuteCommand()
    {
        GetCertificateSubjectName(((TargetObjectCommand<IEasyUAClientApplication>)ParentCommand).Target);
        return true;
    }

    protected override void Reset()
    {
        base.Reset();

        AddUsageExample(BasicUsageExample);
    }

    private void GetCertificateSubjectName([NotNull] IEasyUAClientApplication clientApplication)
    {
        string? certificateSubjectName = null;
        // The result of TryOperation is ignored, so execution continues after a failure.
        TryOperation("Getting certificate subject name...",
            () => certificateSubjectName = clientApplication.GetCertificateSubjectName());

        // After a failed lookup the name stays null, and null is passed as the result object.
        SetResultObject(certificateSubjectName);
    }
}
