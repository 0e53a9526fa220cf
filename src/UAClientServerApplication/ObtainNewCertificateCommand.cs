using System;
using JetBrains.Annotations;
using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction;
using OpcLabs.BaseLib.Security.Cryptography.PkiCertificates;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.EasyOpc.UA.Application.Extensions;

namespace OpcCmd.Commands.UAClientServerApplication
{
    /// <summary>
    /// The "CM Pull" in the description refers to pulling a certificate from a global discovery
    /// server, whose endpoint is given as the positional argument.
    /// </summary>
    [PublicAPI]
    internal class ObtainNewCertificateCommand: ArgumentsActionCommand<UAObtainCertificateArguments>
    {
        // Properties

        public const string BasicUsageExample =
            @"opc.tcp://gds.example:58810/GlobalDiscoveryServer -eu appadmin:demo -eams SecuritySignAndEncrypt";

        // Constructors

        public ObtainNewCertificateCommand([NotNull] CommandLineApplication application, [NotNull] CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application), parentCommand, -1, ()=>new UAObtainCertificateArguments())
        {
            // Parsed options are written into a fresh UAObtainCertificateArguments, created by the
            // factory passed to the base constructor.
            application.Description = "[CM Pull] Obtain a new certificate and use it subsequently";
        }

        // Methods

        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            parentCommand.AddCommand("obtainNewCertificate|onc",
                app => new ObtainNewCertificateCommand(app, parentCommand));
        }

        protected override bool ExecuteCommand()
        {
            // The cast requires the parent command to target an IEasyUAClientServerApplication.
            ObtainNewCertificate(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, CurrentArguments);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            UACommandParts.EndpointDescriptor(this, () => CurrentArguments.Parameters.GdsEndpointDescriptor,
                descriptor => CurrentArguments.Parameters.GdsEndpointDescriptor = descriptor);
            UACommandParts.IngestCertificateArguments(this, () => CurrentArguments);
            UACommandParts.NodeId(this, () => CurrentArguments.Parameters.CertificateTypeId, nodeId => CurrentArguments.Parameters.CertificateTypeId = nodeId,
                "Certificate type", "CertificateType", "ct");
            AddOption("--filePrivateKeyPassword|-fpkp <string>", "Password needed to access the private key stored in the file",
                (_, option)=>CurrentArguments.Parameters.FilePrivateKeyPassword = option.ValueNotNull());
            // The default in the help text is taken from the argument object when Reset runs, so
            // it shows whatever that object holds at that point.
            AddOption("--privateKeyFileName|-pkfn <string>", "\"Name of the file with the own certificate private key (default \""
                                                               +CurrentArguments.Parameters.PrivateKeyFileName+"\")",
                (_, option)=>CurrentArguments.Parameters.PrivateKeyFileName = option.ValueNotNull());
            AddOption("--privateKeyFormat|-pkf <string>", "The format of the private key (default \""
                                                          + CurrentArguments.Parameters.PrivateKeyFormat + "\")",
                (_, option)=>CurrentArguments.Parameters.PrivateKeyFormat = option.ValueNotNull());
            // bool.Parse throws on anything other than "true" or "false".
            AddOption("--tryReuseExistingPrivateKey|-trepk <bool>", $@"Whether a private key will be reused, if possible (default: {CurrentArguments.Parameters.TryReuseExistingPrivateKey}).",
                (_, option)=>CurrentArguments.Parameters.TryReuseExistingPrivateKey = bool.Parse(option.ValueNotNull()));

            // Registers a repeat subcommand under this command, so the obtain operation can be
            // issued more than once.
            RepeatCommand.AddToParent(this);

            AddUsageExample(BasicUsageExample);
        }

        private void ObtainNewCertificate([NotNull] IEasyUAClientServerApplication clientApplication, [NotNull] UAObtainCertificateArguments obtainCertificateArguments)
        {
            // Assigned only inside the operation lambda; it stays null if the operation does not
            // complete.
            IPkiCertificate certificate = null;
            bool result = TryCancellableOperation("Obtaining new certificate...", cancellationToken =>
                certificate = clientApplication.ObtainNewCertificate(obtainCertificateArguments, StringArrayProgress, cancellationToken));
            // When the operation fails or is cancelled, return early so no result object is set
            // from a null certificate.
            if (!result)
            {
                return;
            }

            // Emits an empty information message before the certificate result is set.
            GenericInteraction.Information(ServiceProvider, Array.Empty<(InteractionTextStyles, string)>());
            SetResultObject(certificate, "Certificate");
        }
    }
}
