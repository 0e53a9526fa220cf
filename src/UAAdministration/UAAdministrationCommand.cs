using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Administration.Internal;
using OpcCmd.Commands.UAApplicationsAdministration;
using OpcCmd.Commands.UAAdministration.Pki;

namespace OpcCmd.Commands.UAAdministration
{
    /// <summary>
    /// Root of the administration tree; each instance creates its own EasyUAAdministration target,
    /// independent of the parent's target.
    /// </summary>
    internal class UAAdministrationCommand : TargetObjectCommand<EasyUAAdministration>
    {
        #region Public methods

        public UAAdministrationCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(application.PassThroughNonNull(),
                command => new EasyUAAdministration(),
                parentCommand)
        {
            application.Description = "Administer OPC UA on this computer";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            parentCommand.RequiresNotNull(nameof(parentCommand));

            // ReSharper disable ObjectCreationAsStatement
            parentCommand.AddCommand("uaAdministration|uaadm", app => { new UAAdministrationCommand(app, parentCommand); });
        }

        #endregion

        #region Protected methods

        /// <inheritdoc/>
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Child commands reach their targets through this command's Target, so they are
            // registered only after the base reset.
            ApplicationsAdministrationCommand.AddToParent(this);
            PkiAdministrationCommand.AddToParent(this);
        }

        #endregion
    }
}
