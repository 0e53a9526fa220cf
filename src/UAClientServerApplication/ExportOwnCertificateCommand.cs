using JetBrains.Annotations;
using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction;
using OpcLabs.BaseLib.Security.Cryptography.PkiCertificates;
using OpcLabs.BaseLib.Utilities.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;

using OpcCmd.Commands.UA;

namespace OpcCmd.Commands.UAClientServerApplication
{
    /// <summary>
    /// Class to hold information about a command, with UA client/server application target and a single argument:
    /// export own certificate
    /// </summary>
    [UsedImplicitly]
    internal class ExportOwnCertificateCommand : ArgumentsActionCommand<UAExportCertificateArguments>
    {
        // === CONSTRUCTION ===

        public ExportOwnCertificateCommand([NotNull] CommandLineApplication application,
            [NotNull] CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1,
                () => new UAExportCertificateArguments { PkiFileFormat = PkiFileFormat.Der })
        {
            application.Description = @"Export the own certificate and optionally its private key to a given file";
        }

        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            parentCommand.AddCommand("exportOwnCertificate|eoc",
                app => new ExportOwnCertificateCommand(app, parentCommand));
        }

        protected override bool ExecuteCommand()
        {
            ExportOwnCertificate(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, CurrentArguments);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // The parameter's syntax string is built from the enum's names, so new PkiFileFormat
            // members appear without edits here.
            var pkiFileFormatOptionValue = AddParameter(
                @"pkiFileFormat",
                EnumUtilities.NameChoiceSyntaxString(typeof(PkiFileFormat)));

            // The file argument is stored as given; unlike import, no extension is applied here.
            AddArgument(@"file", @"The name of the file to which the certificate will be exported (default extension .der)",
                (_, argument) => CurrentArguments.FilePath = argument.ValueNotNull());

            // Adds the shared certificate options for the same arguments object.
            UACommandParts.CertificateArguments(this, () => CurrentArguments);

            AddOption(
                @"--newPrivateKeyPassword|-npkp <string>",
                $@"Password needed to access the private key (optional)",
                (_, option) => CurrentArguments.NewPrivateKeyPassword = option.ValueNotNull());

            // Two handlers: the first resets the format to Der, matching the constructor default;
            // the second parses the given name and overrides it.
            AddOption(
                $@"--pkiFileFormat|-pff {pkiFileFormatOptionValue}",
                $@"PKI file format (default {CurrentArguments.PkiFileFormat})", CommandOptionType.SingleValue,
                (_, __) => CurrentArguments.PkiFileFormat = PkiFileFormat.Der,
                (_, option) => CurrentArguments.PkiFileFormat = ParseEnum<PkiFileFormat>(option.ValueNotNull()));

            // A flag without a value; it is true only when the option appears on the command line.
            AddOption(
                @"--withPrivateKey|-wpk",
                $@"Export the certificate together with its private key",
                CommandOptionType.NoValue,
                (_, option) => { CurrentArguments.WithPrivateKey = option.HasValue(); });
        }

        private void ExportOwnCertificate(
            [NotNull] IEasyUAClientServerApplication clientApplication,
            [NotNull] UAExportCertificateArguments exportCertificateArguments)
        {
            // Stop if the export failed, so the information step runs only after a successful
            // export.
            if (!TryOperation("Exporting own certificate to file...", () =>
                {
                    clientApplication.ExportOwnCertificateToFile(exportCertificateArguments);
                }))
            {
                return;
            }

            // Runs only after a successful export.
            GenericInteraction.Information(ServiceProvider);
        }
    }
}
