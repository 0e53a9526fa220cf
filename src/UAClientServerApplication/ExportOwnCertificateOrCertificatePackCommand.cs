// ReSharper disable CheckNamespace
namespace OpcCmd.Commands.UAClientServerApplication
{
    #region Using Directives

    using McMaster.Extensions.CommandLineUtils;

    using OpcCmd.Commands.UA;

    using OpcLabs.BaseLib.Diagnostics;
    using OpcLabs.BaseLib.Interaction;
    using OpcLabs.BaseLib.Security.Cryptography.PkiCertificates;
    using OpcLabs.BaseLib.Utilities.Internal;
    using OpcLabs.CommandLine;
    using OpcLabs.CommandLine.Commands;
    using OpcLabs.EasyOpc.UA.Application;

    #endregion

    /// <summary>
    /// Subcommand that writes the own certificate or certificate pack, optionally with its private
    /// key, to a file; PKCS #12 is the starting format.
    /// </summary>
    internal class ExportOwnCertificateOrCertificatePackCommand : ArgumentsActionCommand<UAExportCertificateArguments>
    {
        #region Construction
        public ExportOwnCertificateOrCertificatePackCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1,
            () => new UAExportCertificateArguments { PkiFileFormat = PkiFileFormat.Pkcs12 })
        {
            application.Description = "Export the own certificate or certificate pack and optionally its private key to a" +
                " given file";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("exportOwnCertificateOrCertificatePack|eococp",
                (app) => { new ExportOwnCertificateOrCertificatePackCommand(app, parentCommand); });
        }
        #endregion

        #region Overrides
        protected override bool ExecuteCommand()
        {
            ExportOwnCertificateOrCertificatePack(
                ((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, CurrentArguments);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // The parameter text lists the enum names so the help shows the accepted choices.
            var pkiFileFormatParameter = AddParameter("pkiFileFormat",
                EnumUtilities.NameChoiceSyntaxString(typeof(PkiFileFormat)));

            AddArgument("file",
                "The name of the file to which the certificate will be exported (default extension .der)",
                (_, argument) => CurrentArguments.FilePath = argument.ValueNotNull());

            UACommandParts.CertificateArguments(this, () => CurrentArguments);
            AddOption("--newPrivateKeyPassword|-npkp <string>",
                "Password needed to access the private key (optional)",
                (_, option) => CurrentArguments.NewPrivateKeyPassword = option.ValueNotNull());
            // Two handlers are given: the first resets the format to PKCS #12, the second parses
            // the supplied name, so an omitted option leaves PKCS #12 in place.
            AddOption($"--pkiFileFormat|-pff {pkiFileFormatParameter}",
                $"PKI file format (default {CurrentArguments.PkiFileFormat})",
                CommandOptionType.SingleValue,
                (_, option) => CurrentArguments.PkiFileFormat = PkiFileFormat.Pkcs12,
                (_, option) => CurrentArguments.PkiFileFormat = ParseEnum<PkiFileFormat>(option.ValueNotNull()));
            // A NoValue option is a flag; HasValue is true only when the flag appears.
            AddOption("--withPrivateKey|-wpk",
                "Export the certificate together with its private key",
                CommandOptionType.NoValue,
                (_, option) => CurrentArguments.WithPrivateKey = option.HasValue());
        }
        #endregion

        #region Auxiliary Methods
        private void ExportOwnCertificateOrCertificatePack(IEasyUAClientServerApplication clientApplication,
            UAExportCertificateArguments exportCertificateArguments)
        {
            Check.RequiresNotNull(clientApplication, nameof(clientApplication));
            Check.RequiresNotNull(exportCertificateArguments, nameof(exportCertificateArguments));

            // The information message is shown only after a successful export; a failed one
            // returns early.
            if (!TryOperation("Exporting own certificate or certificate pack to file...",
                () => clientApplication.ExportOwnCertificateOrCertificatePackToFile(exportCertificateArguments)))
                return;
            GenericInteraction.Information(ServiceProvider);
        }
        #endregion
    }
}
