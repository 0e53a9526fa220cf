using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.BaseLib.Security.Cryptography.PkiCertificates;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;

using JetBrains.Annotations;
using static System.FormattableString;

using static OpcLabs.BaseLib.Internal.VoidObject;

namespace OpcCmd.Commands.UAClientApplication;

/// <summary>
/// Shows the current instance certificate; takes no arguments.
/// </summary>
internal class GetInstanceCertificateCommand : ArgumentsActionCommand<VoidObject>
{
    public GetInstanceCertificateCommand([NotNull] CommandLineApplication application, [NotNull] CommandBase parentCommand)
        : base(Check.PassThroughNonNull(application), parentCommand, () => Instance)
    {
        application.Description = "Display the current application instance certificate";
    }

    public static void AddToParent([NotNull] CommandBase parentCommand)
    {
        parentCommand.AddCommand("getInstanceCertificate|gic", app => new GetInstanceCertificateCommand(app, parentCommand));
    }

    public const string BasicUsageExample = "";

    protected override bool ExecuteCommand()
    {
        GetInstanceCertificate(((TargetObjectCommand<IEasyUAClientApplication>)ParentCommand).Target);
        return true;
    }

    protected override void Reset()
    {
        base.Reset();

        AddUsageExample(BasicUsageExample);
    }

    private void GetInstanceCertificate([NotNull] IEasyUAClientApplication clientApplication)
    {
        IPkiCertificate? instanceCertificate = null;
        TryOperation("Getting instance certificate...",
            () => instanceCertificate = clientApplication.GetInstanceCertificate());

        // The certificate is wrapped in PkiCertificateInfo for display; when the lookup fails or
        // returns none, null is passed, with the label used for output.
        SetResultObject(instanceCertificate is null ? null : new PkiCertificateInfo(instanceCertificate), "Instance certificate info");
    }
}
