using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.BaseLib.IO.Utilities;

namespace OpcCmd.Commands.UAClientServerApplication
{
    /// <summary>
    /// Import the own certificate or certificate pack and its private key from a given file.
    /// </summary>
    internal class ImportOwnCertificateOrCertificatePackCommand : ArgumentsActionCommand<UAImportCertificateArguments>
    {
        #region Constructors
        public ImportOwnCertificateOrCertificatePackCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(
                Check.PassThroughNonNull(application, nameof(application)),
                parentCommand,
                -1,
                () => new UAImportCertificateArguments()
                )
        {
            application.Description = @"Import the own certificate or certificate pack and its private key from a given file";
        }
        #endregion

        #region // Parent (static) methods
        /// <summary>
        /// Adds a command as a sub-command to this command.
        /// </summary>
        /// <param name="parentCommand">The parent command to add this command as a child to.</param>
        /// <remarks>
        /// This method makes the command shallow, since it creates the instance directly with the 'application' parent only.
        /// In many cases, it is enough for simple commands, needing no initialization - which is done on-demand in
        /// the OnCommandStart method.
        /// </remarks>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("importOwnCertificateOrCertificatePack|iococp",
                app => { new ImportOwnCertificateOrCertificatePackCommand(app, parentCommand); }
            );
        }
        #endregion

        #region // Protected methods
        protected override bool ExecuteCommand()
        {
            ImportOwnCertificateOrCertificatePack(
                ((TargetObjectCommand<IEasyUAClientServerApplication>) ParentCommand).Target,
                CurrentArguments
                );
            return true;
        }
        #endregion

#region // Protected & private methods
/// <summary>
/// Builds the positional file argument and the import options; the handlers write into
/// CurrentArguments, which ExecuteCommand passes on whole.
/// </summary>
protected override void Reset(CommandBase parentCommand)
{
    base.Reset(parentCommand);

    #region // Arguments
    
    // The file name is changed to carry the .pfx extension through WeakChangeExtension, so a bare
    // name such as "own" becomes "own.pfx".
    AddArgument("file", "The name of the file from which the certificate will be imported (default extension .pfx)",
        (_, argument) => CurrentArguments.FilePath = argument.ValueNotNull().WeakChangeExtension(".pfx")
        );
    
    #endregion
    
    #region // Options

    // Adds the shared certificate-related options, bound to the same arguments object as the rest
    // of this command.
    UACommandParts.IngestCertificateArguments(this, () => CurrentArguments);
    
    AddOption(@"--oldPrivateKeyPassword|-opkp <string>",
        @"The password needed to access the private key of the certificate being imported",
        (_, option) => CurrentArguments.OldPrivateKeyPassword = option.ValueNotNull()
        );
    #endregion
}


/// <summary>
/// Reports information through the service provider only after a successful import; on failure
/// TryOperation has already reported and the method returns early.
/// </summary>
private void ImportOwnCertificateOrCertificatePack(IEasyUAClientServerApplication clientApplication, UAImportCertificateArguments importCertificateArguments)
{
    Check.RequiresNotNull(clientApplication, nameof(clientApplication));
    Check.RequiresNotNull(importCertificateArguments, nameof(importCertificateArguments));

    // The whole arguments object is handed over, so the file path and the old private key password
    // travel together into the import.
    if (!TryOperation(@"Importing own certificate or certificate pack from file...",
        () => clientApplication.ImportOwnCertificateOrCertificatePackFromFile(importCertificateArguments)))
        return;
    GenericInteraction.Information(ServiceProvider);
}
#endregion
    }
}
