using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.BaseLib.Threading;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;

namespace OpcCmd.Commands.UAClientServerApplication
{
    /// <summary>
    /// The arguments object carries validation settings, including certificate generation
    /// parameters copied from the target application.
    /// </summary>
    internal class ValidateOwnCertificateOrCertificatePackCommand : ArgumentsActionCommand<UAValidateCertificateArguments>
    {
        #region Public methods

        public const string BasicUsageExample = "";

        public ValidateOwnCertificateOrCertificatePackCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(application.PassThroughNonNull(), parentCommand, interactiveUsage: null,
                () => new UAValidateCertificateArguments())
        {
            application.Description = "Validate the application own certificate or certificate pack";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            parentCommand.RequiresNotNull(nameof(parentCommand));

            parentCommand.AddCommand("validateOwnCertificateOrCertificatePack|vococp", app => { new ValidateOwnCertificateOrCertificatePackCommand(app, parentCommand); });
        }

        #endregion

        #region Protected methods

        protected override bool ExecuteCommand()
        {
            ValidateOwnCertificateOrCertificatePack(((TargetObjectCommand<IEasyUAClientServerApplication>) ParentCommand).Target, CurrentArguments);
            return true;
        }

        /// <summary>
        /// Runs when defaults are applied, so the parameters come from the live target, not from a
        /// fixed default.
        /// </summary>
        protected override void FromDefault()
        {
            base.FromDefault();

            // The parent's target must already exist here; otherwise the cast or the property
            // access fails.
            CurrentArguments.Parameters = ((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target.CertificateGenerationParameters;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // The shared helper adds the options that fill in CurrentArguments.
            OpcCmd.Commands.UA.UACommandParts.ValidateCertificateArguments(this,
                () => CurrentArguments);

            AddUsageExample(BasicUsageExample);
        }

        #endregion

        #region Private methods

        private void ValidateOwnCertificateOrCertificatePack(IEasyUAClientServerApplication clientApplication,
            UAValidateCertificateArguments validateCertificateArguments)
        {
            clientApplication.RequiresNotNull(nameof(clientApplication));
            validateCertificateArguments.RequiresNotNull(nameof(validateCertificateArguments));

            _ = TryOperation("Validating own certificate or certificate pack...", () =>
                clientApplication.ValidateOwnCertificateOrCertificatePack(validateCertificateArguments));
        }

        #endregion
    }
}
