// ReSharper disable CheckNamespace
namespace OpcCmd.Commands.UAClientServerApplication
{
    #region Using Directives

    using McMaster.Extensions.CommandLineUtils;

    using OpcCmd.Commands.UA;

    using OpcLabs.BaseLib.Diagnostics;
    using OpcLabs.CommandLine;
    using OpcLabs.CommandLine.Commands;
    using OpcLabs.EasyOpc.UA.Application;
    using OpcLabs.EasyOpc.UA.Application.Extensions;

    #endregion

    /// <summary>
    /// Subcommand that makes sure the application's own certificate or certificate pack exists,
    /// creating it when absent, and reports whether it was created.
    /// </summary>
    internal class AssureOwnCertificateOrCertificatePackCommand : ArgumentsActionCommand<UAAssureCertificateArguments>
    {
        #region Constants
        public const string BasicUsageExample = "";
        #endregion

        #region Construction
        public AssureOwnCertificateOrCertificatePackCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, default,
                () => new UAAssureCertificateArguments())
        {
            application.Description = $"Assures presence of the application own certificate or certificate pack";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            // The name after the bar is the short alias; both forms select this command.
            parentCommand.AddCommand("assureOwnCertificateOrCertificatePack|aococp",
                (app) => { new AssureOwnCertificateOrCertificatePackCommand(app, parentCommand); });
        }
        #endregion

        #region Overrides
        protected override bool ExecuteCommand()
        {
            AssureOwnCertificateOrCertificatePack(
                ((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, CurrentArguments);
            return true;
        }

        /// <summary>
        /// Seeds the generation parameters from the target application, so options parsed
        /// afterwards override the application's own settings rather than library defaults.
        /// </summary>
        protected override void FromDefault()
        {
            base.FromDefault();
            CurrentArguments.Parameters =
                ((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target.CertificateGenerationParameters;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // Options are registered in Reset, so they are rebuilt whenever the command is reset.
            UACommandParts.AssureCertificateArguments(this, () => CurrentArguments);

            AddUsageExample(BasicUsageExample);
        }
        #endregion

        #region Auxiliary Methods
        private void AssureOwnCertificateOrCertificatePack(IEasyUAClientServerApplication clientApplication,
            UAAssureCertificateArguments assureCertificateArguments)
        {
            Check.RequiresNotNull(clientApplication, nameof(clientApplication));
            Check.RequiresNotNull(assureCertificateArguments, nameof(assureCertificateArguments));

            // Stays false if the operation fails, so a failure is reported as "not created" rather
            // than leaving the result unset.
            var wasCreated = false;
            TryOperation("Assuring own certificate or certificate pack...",
                () => { wasCreated = clientApplication.AssureOwnCertificateOrCertificatePack(assureCertificateArguments); });
            SetResultObject(wasCreated, "Was created");
        }
        #endregion
    }
}
