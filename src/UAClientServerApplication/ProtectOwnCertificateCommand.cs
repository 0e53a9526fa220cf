using JetBrains.Annotations;
using McMaster.Extensions.CommandLineUtils;

using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.EasyOpc.UA.Application.Extensions;

namespace OpcCmd.Commands.UAClientServerApplication
{
    /// <summary>
    /// Class to hold information about a command with UA client/server application target
    /// and an argument/option collection corresponding to ProtectOwnCertificate().
    /// </summary>
    [UsedImplicitly]
    internal class ProtectOwnCertificateCommand : ArgumentsActionCommand<VoidObject>
    {
        // === CONSTRUCTION ===

        public ProtectOwnCertificateCommand([NotNull] CommandLineApplication application,
            [NotNull] CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, null,
                () => VoidObject.Instance)
        {
            application.Description = $@"Protect the private key of the given certificate";
        }

        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            parentCommand.AddCommand($@"protectOwnCertificate|poc",
                app => new ProtectOwnCertificateCommand(app, parentCommand));
        }

        protected override bool ExecuteCommand()
        {
            // The fields hold what Reset bound from the command line, or their empty-string
            // defaults.
            ProtectOwnCertificate(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, _certificateSubId, _newPrivateKeyPassword);
            return true;
        }

        // === BEHAVIOR ===

        protected override void Reset(CommandBase parentCommand)
        {
            // Base reset runs before the argument and options are added to this command.
            base.Reset(parentCommand);

            // Argument(s)
            AddArgument(@"newPrivateKeyPassword",
                "A non-empty password to use for protection of the certificate's private key",
                (_, __) => _newPrivateKeyPassword = "",
                (_, argument) => _newPrivateKeyPassword = argument.ValueNotNull());

            // Option(s)
            AddOption(@"--certificateSubId|-csi <string>",
                "The sub-id of the certificate. Normally an empty string.",
                CommandOptionType.SingleValue,
                (_, option) => _certificateSubId = option.ValueNotNull());

            // An empty usage example is registered.
            AddUsageExample("");
        }
        /// <summary>
        /// Both strings are non-null; the empty-string field defaults make that so even when
        /// nothing is given.
        /// </summary>
        private void ProtectOwnCertificate(
            [NotNull] IEasyUAClientServerApplication clientApplication,
            [NotNull] string certificateSubId, [NotNull] string newPrivateKeyPassword)
        {
            // The outcome of TryOperation is not inspected; ExecuteCommand reports true either
            // way.
            TryOperation("Protecting own certificate...",
                () => clientApplication.ProtectOwnCertificate(certificateSubId, newPrivateKeyPassword));
        }

        public const string BasicUsageExample = "";

        // === FIELDS ===

        [NotNull] private string _certificateSubId = "";
        /// <summary>
        /// Starts empty; the argument's first handler also resets it to an empty string.
        /// </summary>
        [NotNull] private string _newPrivateKeyPassword = "";
    }
}
