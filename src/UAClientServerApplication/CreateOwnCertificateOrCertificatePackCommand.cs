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

    #endregion

    /// <summary>
    /// Subcommand that creates the own certificate or certificate pack, with control over whether
    /// an existing one is an error and over the new private key password.
    /// </summary>
    internal class CreateOwnCertificateOrCertificatePackCommand : ArgumentsActionCommand<UACreateCertificateArguments>
    {
        #region Constants
        public const string BasicUsageExample = "";
        #endregion

        #region Construction
        public CreateOwnCertificateOrCertificatePackCommand(CommandLineApplication application, CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, default,
            () => new UACreateCertificateArguments())
        {
            application.Description = $"Create the application own certificate or certificate pack";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("createOwnCertificateOrCertificatePack|cococp",
                (app) => { new CreateOwnCertificateOrCertificatePackCommand(app, parentCommand); });
        }
        #endregion

        #region Overrides
        protected override bool ExecuteCommand()
        {
            CreateOwnCertificateOrCertificatePack(
                ((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, CurrentArguments);
            return true;
        }

        /// <summary>
        /// Starts from the target application's generation parameters so unspecified options keep
        /// the application's settings.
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

            UACommandParts.AssureCertificateArguments(this, () => CurrentArguments);
            // The default shown in the help text is read from the arguments when the option is
            // registered, so it reflects the value after FromDefault only if that ran first.
            AddOption("--mustNotExist|-mne <bool>",
                $"Whether the certificate must be absent (default: {CurrentArguments.MustNotExist})",
                CommandOptionType.SingleValue,
                (_, option) => CurrentArguments.MustNotExist = bool.Parse(option.ValueNotNull()));
            // The password is stored as given; whether it is applied is governed by
            // --setNewPassword.
            AddOption("--newPrivateKeyPassword|-npkp <string>",
                "Password needed to access the private key (optional)",
                (_, option) => CurrentArguments.NewPrivateKeyPassword = option.ValueNotNull());
            AddOption("--setNewPassword|-snp <bool>",
                $"Set new private key password for the created certificate (default: {CurrentArguments.SetNewPassword})",
                CommandOptionType.SingleValue,
                (_, option) => CurrentArguments.SetNewPassword = bool.Parse(option.ValueNotNull()));

            AddUsageExample(BasicUsageExample);
        }
        #endregion

        #region Auxiliary Methods
        private void CreateOwnCertificateOrCertificatePack(IEasyUAClientServerApplication clientApplication,
            UACreateCertificateArguments createCertificateArguments)
        {
            Check.RequiresNotNull(clientApplication, nameof(clientApplication));
            Check.RequiresNotNull(createCertificateArguments, nameof(createCertificateArguments));

            // The outcome is not checked; errors are left to TryOperation to report.
            TryOperation("Creating own certificate or certificate pack...",
                () => clientApplication.CreateOwnCertificateOrCertificatePack(createCertificateArguments));
        }
        #endregion
    }
}
