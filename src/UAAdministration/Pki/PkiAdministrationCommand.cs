using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Administration.Internal;

namespace OpcCmd.Commands.UAAdministration.Pki
{
    /// <summary>
    /// Its target is the PKI administration of the parent's EasyUAAdministration, so the parent
    /// must be a UAAdministrationCommand.
    /// </summary>
    internal class PkiAdministrationCommand : TargetObjectCommand<UAPkiAdministration>
    {
        #region Public methods

        public PkiAdministrationCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(application.PassThroughNonNull(),
                command => ((UAAdministrationCommand)parentCommand).Target.PkiAdministration,
                parentCommand)
        {
            application.Description = "Public Key Infrastructure (PKI) operations";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            parentCommand.RequiresNotNull(nameof(parentCommand));

            // ReSharper disable ObjectCreationAsStatement
            parentCommand.AddCommand("pki", app => { new PkiAdministrationCommand(app, parentCommand); });
        }

        #endregion

        #region Protected methods

        /// <inheritdoc/>
        public override string GetPromptName()
        {
            // Name shown in the interactive prompt while this command is current.
            return "pkiAdministration";
        }

        /// <inheritdoc/>
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Both children take their store or group from this command's Target.
            ApplicationStoreGroupCommand.AddToParent(this);
            StoreCommand.AddToParent(this);
        }

        #endregion
    }
}
