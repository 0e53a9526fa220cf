using JetBrains.Annotations;
using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UAClientServerApplication;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.BaseLib.Internal;

namespace OpcCmd.Commands.UAClientServerApplication
{
    /// <summary>
    /// Subcommand of a command whose target is an IEasyUAClientServerApplication; the cast in
    /// ExecuteCommand assumes that parent type.
    /// </summary>
    [PublicAPI]
    internal class RemoveOwnCertificatesCommand: ArgumentsActionCommand<VoidObject>
    {
        // Properties

        public const string BasicUsageExample = "";

        // Fields

        private bool _yes;
        /// <summary>
        /// Defaults shown in the option help are read from these fields when Reset runs, so
        /// changing an initializer also changes the help text.
        /// </summary>
        private bool _mustExist = true;
        [NotNull]
        private string _certificateSubIdPattern = "";
        private bool _updateTrustedPeerCertificates = true;

        // Constructors

        public RemoveOwnCertificatesCommand([NotNull] CommandLineApplication application, [NotNull] CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application), parentCommand, null, ()=>VoidObject.Instance)
        {
            application.Description = "Remove the current application own certificates";
        }

        // Static methods

        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            parentCommand.AddCommand("removeOwnCertificates|roc",
                app => new RemoveOwnCertificatesCommand(app, parentCommand));
        }

        // Methods

        protected override bool ExecuteCommand()
        {
            // Options are applied before execution, so the fields hold either the parsed values or
            // their initial defaults.
            RemoveOwnCertificates(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, _certificateSubIdPattern, _mustExist, _updateTrustedPeerCertificates);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // bool.Parse accepts only "true" or "false" (any case); any other value throws during
            // option handling.
            AddOption("--mustExist|-me <bool>", $"Whether the certificate must be present (default: {_mustExist})",
                CommandOptionType.SingleValue, (_, option) => _mustExist = bool.Parse(option.ValueNotNull()));
            AddOption("--updateTrustedPeerCertificates|-utpc <bool>", $"Whether the trusted peers certificate store will also be updated (default: {_updateTrustedPeerCertificates})",
                CommandOptionType.SingleValue, (_, option) => _updateTrustedPeerCertificates = bool.Parse(option.ValueNotNull()));
            AddOption("--certificateSubIdPattern|-csip <string>", "The sub-id pattern of the certificate. Normally an empty string.",
                CommandOptionType.SingleValue, (_, option) =>_certificateSubIdPattern = option.ValueNotNull());
            // A NoValue option, so its presence alone sets _yes and skips the confirmation prompt.
            AddOption("--yes|-y", "Suppress prompting for confirmation",
                CommandOptionType.NoValue, (_, option) => _yes = option.HasValue());

            AddUsageExample(BasicUsageExample);
        }

        private void RemoveOwnCertificates([NotNull] IEasyUAClientServerApplication clientApplication, [NotNull] string certificateSubIdPattern, bool mustExist, bool updateTrustedPeerCertificates)
        {
            // Confirm
            if (!_yes)
            {
                // Blocks on the prompt result; the removal below runs only after an explicit yes.
                bool result = GenericInteraction.AskYesNo(ServiceProvider,
                    $@"This will remove the application own certificate with sub-id pattern ""{certificateSubIdPattern}"". Are you sure?").Result;
                if (!result)
                {
                    GenericInteraction.Information(ServiceProvider, "Operation cancelled by the user.");
                    // Cancelling ends the command without setting a result object.
                    return;
                }
            }

            // Stays 0 if the removal fails inside TryOperation, so a failure is reported as zero
            // removed.
            int countRemoved = 0;

            TryOperation("Removing own certificate...", () =>
                countRemoved = clientApplication.RemoveOwnCertificates(certificateSubIdPattern, mustExist, updateTrustedPeerCertificates));

            SetResultObject(countRemoved, "Count removed");
        }
    }
}
