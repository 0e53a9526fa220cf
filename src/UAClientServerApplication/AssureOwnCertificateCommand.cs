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
    /// assure own certificate
    /// </summary>
    [UsedImplicitly]
    internal class AssureOwnCertificateCommand : ArgumentsActionCommand<UAAssureCertificateArguments>
    {
        // === CONSTRUCTION ===

        public AssureOwnCertificateCommand([NotNull] CommandLineApplication application, [NotNull] CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, null,
                () => new UAAssureCertificateArguments())
        {
            // The base constructor has already checked that application is not null, so it can be
            // dereferenced here.
            application.Description = @"Assures presence of the application own certificate";
        }

        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            parentCommand.AddCommand("assureOwnCertificate|aoc",
                app => new AssureOwnCertificateCommand(app, parentCommand));
        }

        protected override bool ExecuteCommand()
        {
            // Always reports success to the caller; a failure is handled inside TryOperation
            // rather than through the return value.
            AssureOwnCertificate(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, CurrentArguments);
            return true;
        }

        protected override void FromDefault()
        {
            // The base defaults run first, so the generation parameters taken from the target are
            // what remain after the reset.
            base.FromDefault();
            CurrentArguments.Parameters = ((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target.CertificateGenerationParameters;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);
            // Registers the shared assure-certificate options, bound to the current arguments
            // object through the delegate.
            UACommandParts.AssureCertificateArguments(this, () => CurrentArguments);
            AddUsageExample("");
        }

        private void AssureOwnCertificate([NotNull] IEasyUAClientServerApplication clientApplication,
            [NotNull] UAAssureCertificateArguments assureCertificateArguments)
        {
            var wasCreated = false;
            // wasCreated keeps false if the operation fails, so the result then reads as not
            // created.
            TryOperation("Assuring own certificate...",
                () => { wasCreated = clientApplication.AssureOwnCertificate(assureCertificateArguments); });
            // Publishes whether a new certificate had to be made, rather than whether one existed.
            SetResultObject(wasCreated, "Was created");
        }

        public const string BasicUsageExample = "";
    }
}
