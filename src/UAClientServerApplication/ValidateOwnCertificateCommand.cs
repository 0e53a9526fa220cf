using JetBrains.Annotations;
using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;

using OpcCmd.Commands.UA;

namespace OpcCmd.Commands.UAClientServerApplication
{
    /// <summary>
    /// Class to hold information about a command with UA client/server application target and a single argument:
    /// validate own certificate
    /// </summary>
    [UsedImplicitly]
    internal class ValidateOwnCertificateCommand : ArgumentsActionCommand<UAValidateCertificateArguments>
    {
        // === CONSTRUCTION ===

        public ValidateOwnCertificateCommand([NotNull] CommandLineApplication application,
            [NotNull] CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand,
                null,
                () => new UAValidateCertificateArguments())
        {
            application.Description = @"Validate the application own certificate";
        }

        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            parentCommand.AddCommand("validateOwnCertificate|voc",
                app => new ValidateOwnCertificateCommand(app, parentCommand));
        }

        protected override bool ExecuteCommand()
        {
            // Always reports success; the outcome of validation is handled inside TryOperation.
            ValidateOwnCertificate(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, CurrentArguments);
            return true;
        }

        protected override void FromDefault()
        {
            base.FromDefault();
            // After the base defaults, the parameters come from the target, so validation uses the
            // same generation parameters as the target.
            CurrentArguments.Parameters = ((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target.CertificateGenerationParameters;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            // Registers the shared validation options, bound through the delegate to the current
            // arguments.
            UACommandParts.ValidateCertificateArguments(this, () => CurrentArguments);
            AddUsageExample("");
        }

        private void ValidateOwnCertificate([NotNull] IEasyUAClientServerApplication clientApplication,
            [NotNull] UAValidateCertificateArguments validateCertificateArguments)
        {
            // Validation has no result object; only the outcome handling inside TryOperation tells
            // the user about it.
            TryOperation("Validating own certificate...",
                () => { clientApplication.ValidateOwnCertificate(validateCertificateArguments); });
        }

        public const string BasicUsageExample = "";
    }
}
