using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.BaseLib.Security.Cryptography.PkiCertificates;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.Application;

namespace OpcCmd.Commands.UAClientServerApplication;

/// <summary>
/// Takes no positional arguments; the certificate is picked by sub-id and type options, with an
/// empty sub-id and a null type id as defaults.
/// </summary>
internal class FindOwnCertificateCommand : ArgumentsActionCommand<VoidObject>
{
    public const string BasicUsageExample = "";

    public FindOwnCertificateCommand(CommandLineApplication application, CommandBase parentCommand)
        : base(
            application: application.PassThroughNonNull(nameof(application)),
            parentCommand: parentCommand,
            interactiveUsage: null,
            createArgumentsFunction: () => VoidObject.Instance
        )
    {
        application.Description = "Display the current application own certificate";
    }

    public static void AddToParent(CommandBase parentCommand)
    {
        // Sanity
        Check.RequiresNotNull(parentCommand, nameof(parentCommand));

        parentCommand.AddCommand("findOwnCertificate|foc", app => new FindOwnCertificateCommand(app, parentCommand));
    }

    protected override bool ExecuteCommand()
    {
        FindOwnCertificate(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, _certificateSubId, _certificateTypeId);
        return true;
    }

    protected override void Reset(CommandBase parentCommand)
    {
        base.Reset(parentCommand);

        AddOption("--certificateSubId|-csi <string>", "The sub-id of the certificate. Normally an empty string.",
            CommandOptionType.SingleValue,
            (_, option) => _certificateSubId = option.ValueNotNull());

        UACommandParts.CertificateTypeId(this, () => _certificateTypeId, id => _certificateTypeId = id);

        AddUsageExample(BasicUsageExample);
    }

    private void FindOwnCertificate(IEasyUAClientServerApplication clientApplication,
        string certificateSubId, UANodeId certificateTypeId)
    {
        // Sanity
        Check.RequiresNotNull(clientApplication, nameof(clientApplication));
        Check.RequiresNotNull(certificateSubId, nameof(certificateSubId));
        Check.RequiresNotNull(certificateTypeId, nameof(certificateTypeId));

        // Stays null when the lookup fails or finds nothing, and both cases end with a null
        // result.
        IPkiCertificate? ownPkiCertificate = null;
        // Unlike the GDS commands, the result is set even when the operation fails, so a null
        // certificate info is still reported.
        TryOperation(
            "Finding own certificate...",
            () => ownPkiCertificate = clientApplication.FindOwnCertificate(certificateSubId: certificateSubId, certificateTypeId: certificateTypeId));
        // The raw certificate is wrapped in PkiCertificateInfo for display; a null certificate
        // maps straight to a null result instead.
        SetResultObject(ownPkiCertificate is null ? null : new PkiCertificateInfo(ownPkiCertificate), "Own certificate info");
    }

    // Preset values through command line arguments
    private string _certificateSubId = "";
    /// <summary>
    /// UANodeId.Null rather than a C# null, so the not-null check passes when the type option is
    /// omitted.
    /// </summary>
    private UANodeId _certificateTypeId = UANodeId.Null;
}
