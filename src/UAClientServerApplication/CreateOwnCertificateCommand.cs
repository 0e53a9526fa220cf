using System;

using JetBrains.Annotations;
using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;

using OpcCmd.Commands.UA;

namespace OpcCmd.Commands.UAClientServerApplication
{
    /// <summary>
    /// Class to hold information about a command with UA client/server application target and a single argument:
    /// create own certificate
    /// </summary>
    [UsedImplicitly]
    internal class CreateOwnCertificateCommand : ArgumentsActionCommand<UACreateCertificateArguments>
    {
        // === CONSTRUCTION ===

        public CreateOwnCertificateCommand([NotNull] CommandLineApplication application,
            [NotNull] CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, null,
                () => new UACreateCertificateArguments())
        {
            application.Description = @"Create the application own certificate";
        }

        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            parentCommand.AddCommand("createOwnCertificate|coc",
                app => new CreateOwnCertificateCommand(app, parentCommand));
        }

        protected override bool ExecuteCommand()
        {
            // Always returns true, whatever the creation outcome.
            CreateOwnCertificate(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, CurrentArguments);
            return true;
        }

        protected override void FromDefault()
        {
            base.FromDefault();
            CurrentArguments.Parameters = ((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target.CertificateGenerationParameters;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            // Create uses the same option set as assure and then adds the create-only options
            // below.
            UACommandParts.AssureCertificateArguments(this, () => CurrentArguments);

            // Boolean.Parse accepts only "true" or "false", ignoring case and surrounding
            // whitespace; any other value throws.
            AddOption(
                @"--mustNotExist|-mne <bool>",
                $@"Whether the certificate must be absent (default: {CurrentArguments.MustNotExist})",
                CommandOptionType.SingleValue,
                (_, option) => CurrentArguments.MustNotExist = Boolean.Parse(option.ValueNotNull()));

            AddOption(
                @"--newPrivateKeyPassword|-npkp <string>",
                $@"Password needed to access the private key (optional)",
                (_, option) => CurrentArguments.NewPrivateKeyPassword = option.ValueNotNull());

            // Parsed the same strict way as mustNotExist; the help text shows the default taken
            // from a fresh arguments object.
            AddOption(
                @"--setNewPassword|-snp <bool>",
                $@"Set new private key password for the created certificate (default: {CurrentArguments.SetNewPassword})",
                CommandOptionType.SingleValue,
                (_, option) => CurrentArguments.SetNewPassword = Boolean.Parse(option.ValueNotNull()));

            AddUsageExample("");
        }

        private void CreateOwnCertificate([NotNull] IEasyUAClientServerApplication clientApplication,
            [NotNull] UACreateCertificateArguments createCertificateArguments)
        {
            // The creation outcome is not shown as a result object, unlike assure.
            TryOperation("Creating own certificate...",
                () => { clientApplication.CreateOwnCertificate(createCertificateArguments); });
        }

        public const string BasicUsageExample = "";
    }
}
