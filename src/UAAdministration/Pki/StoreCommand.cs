using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Security.Cryptography.PkiCertificates;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.CommandLine.Commands.PkiStore;

namespace OpcCmd.Commands.UAAdministration.Pki
{
    /// <summary>
    /// Command that performs work with certificates in a specific PKI store.
    /// </summary>
    internal class StoreCommand : CommandBase
    {
        /// <summary>
        /// Empty means --storePath was not given, and BeforeRun then rejects the command.
        /// </summary>
        private string _storePath = "";
        private PkiStoreInfo _pkiStoreInfo;

        public StoreCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                parentCommand.PassThroughNonNull(nameof(parentCommand)).ServiceProvider)
        {
            application.Description = "Work with certificates and CRLs in the specified PKI store";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("store|s",
                app => new StoreCommand(app, parentCommand)
            );
        }

        protected override void BeforeRun()
        {
            base.BeforeRun();

            // Counts the store-selecting options that were given. Exactly one is required, so
            // neither none nor several reach the chained command.
            int optionCount = 0;
            if (!string.IsNullOrEmpty(_storePath))
            {
                optionCount++;
                // Resolved in BeforeRun, after option parsing, so the lazy getter passed to
                // PkiStoreCommand returns this value. The cast requires the parent to be a
                // PkiAdministrationCommand.
                _pkiStoreInfo =
                    ((PkiAdministrationCommand)ParentCommand).Target.CreateSingleStoreInfo(_storePath);
            }
            if (optionCount == 0)
                throw new CommandParsingException(Application,
                    "One option specifying the PKI store must be given.");
            if (optionCount > 1)
                throw new CommandParsingException(Application,
                    "No more than one option specifying the PKI store must be given.");
        }

        protected override void Initialize()
        {
            base.Initialize();

            // The delegate defers reading _pkiStoreInfo, which is still null when Initialize runs.
            ChainedCommand = new PkiStoreCommand(Application,
                // This is lazy, so that we don't do a costly operation here, such as accessing a job that doesn't exist
                _ => _pkiStoreInfo, this);
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            #region "storePath" option
            AddOption("--storePath|-sp <storePath>", "Path to the store (directory or X509 store)",
                (_, option) => _storePath = option.ValueNotNull());
            #endregion
        }
    }
}
