using JetBrains.Annotations;
using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction;
using OpcLabs.BaseLib.IO.Utilities;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;

using OpcCmd.Commands.UA;

namespace OpcCmd.Commands.UAClientServerApplication
{
    /// <summary>
    /// Class to hold information about a command, with UA client/server application target and a single argument:
    /// Import own certificate with its private key from the specified file
    /// </summary>
    [UsedImplicitly]
    internal class ImportOwnCertificateCommand : ArgumentsActionCommand<UAImportCertificateArguments>
    {
        // === CONSTRUCTION ===

        public ImportOwnCertificateCommand([NotNull] CommandLineApplication application,
            [NotNull] CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1,
                () => new UAImportCertificateArguments())
        {
            application.Description = @"Import the own certificate and its private key from a given file";
        }

        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            parentCommand.AddCommand("importOwnCertificate|ioc",
                app => new ImportOwnCertificateCommand(app, parentCommand));
        }

        protected override bool ExecuteCommand()
        {
            // Always returns true; an import failure ends inside ImportOwnCertificate and does not
            // change this result.
            ImportOwnCertificate(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, CurrentArguments);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // The .pfx extension is applied through WeakChangeExtension to the path as given, so a
            // bare name such as "cert" is read as "cert.pfx".
            AddArgument(@"file", @"The name of the file from which the certificate will be imported (default extension .pfx)",
                (_, argument) => CurrentArguments.FilePath = PathUtilities.WeakChangeExtension(argument.ValueNotNull(), ".pfx"));

            // Registers the shared ingest options on the same arguments object before the password
            // option is added.
            UACommandParts.IngestCertificateArguments(this, () => CurrentArguments);

            AddOption(
                @"--oldPrivateKeyPassword|-opkp <string>",
                $@"The password needed to access the private key of the certificate being imported",
                (_, option) => CurrentArguments.OldPrivateKeyPassword = option.ValueNotNull());
        }

        private void ImportOwnCertificate(
            [NotNull] IEasyUAClientServerApplication clientApplication,
            [NotNull] UAImportCertificateArguments importCertificateArguments)
        {
            // Returns early on failure, so the information step is reached only after a successful
            // import.
            if (!TryOperation("Importing own certificate from file...", () =>
                {
                    clientApplication.ImportOwnCertificateFromFile(importCertificateArguments);
                }))
            {
                return;
            }

            // Reached only when the import succeeded.
            GenericInteraction.Information(ServiceProvider);
        }
    }
}
