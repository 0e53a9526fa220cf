using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.EasyOpc.UA.Application.Extensions;

namespace OpcCmd.Commands.UAClientServerApplication;

/// <summary>
/// Needs no positional arguments; the certificate is chosen by the sub-id and certificate type
/// options alone.
/// </summary>
internal class UnprotectOwnCertificateOrCertificatePackCommand : ArgumentsActionCommand<VoidObject>
{
    public const string BasicUsageExample = "";

    public UnprotectOwnCertificateOrCertificatePackCommand(CommandLineApplication application, CommandBase parentCommand)
        : base(
            application: application.PassThroughNonNull(nameof(application)),
            parentCommand: parentCommand,
            interactiveUsage: null,
            createArgumentsFunction: () => VoidObject.Instance
        )
    {
        application.Description = "Unprotect the private key of the given certificate or certificate pack";
    }

    public static void AddToParent(CommandBase parentCommand)
    {
        // Sanity
        Check.RequiresNotNull(parentCommand, nameof(parentCommand));

        parentCommand.AddCommand("unprotectOwnCertificateOrCertificatePack|uococp", app =>
            new UnprotectOwnCertificateOrCertificatePackCommand(app, parentCommand));
    }

    protected override bool ExecuteCommand()
    {
        UnprotectOwnCertificateOrCertificatePack(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, _certificateSubId, _certificateTypeId);
        return true;
    }

    protected override void Reset(CommandBase parentCommand)
    {
        base.Reset(parentCommand);

        // Leaving the option out keeps the field's empty-string default, which is the usual
        // sub-id.
        AddOption("--certificateSubId|-csi <string>", "The sub-id of the certificate. Normally an empty string.",
            CommandOptionType.SingleValue,
            (_, option) => _certificateSubId = option.ValueNotNull());

        // The type id has no initializer here; the shared part sets it to the null ID, so the
        // not-null check in the operation method passes when the option is left out.
        UACommandParts.CertificateTypeId(this, () => _certificateTypeId, id => _certificateTypeId = id);

        AddUsageExample(BasicUsageExample);
    }

    private void UnprotectOwnCertificateOrCertificatePack(IEasyUAClientServerApplication clientApplication,
        string certificateSubId, UANodeId certificateTypeId)
    {
        // Sanity
        Check.RequiresNotNull(clientApplication, nameof(clientApplication));
        Check.RequiresNotNull(certificateSubId, nameof(certificateSubId));
        // Both selectors are checked before the operation so a missing value fails as an argument
        // error rather than inside the library call.
        Check.RequiresNotNull(certificateTypeId, nameof(certificateTypeId));

        TryOperation(
            "Unprotecting own certificate or certificate pack...",
            () => clientApplication.UnprotectOwnCertificateOrCertificatePack(certificateSubId: certificateSubId, certificateTypeId: certificateTypeId));
    }

    // Preset values through command line arguments
    private string _certificateSubId = "";
    /// <summary>
    /// Set to the null ID when the certificate type options are registered, and by their handlers.
    /// </summary>
    private UANodeId _certificateTypeId;
}
