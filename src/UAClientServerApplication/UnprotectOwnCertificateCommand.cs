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
    /// and an argument/option collection corresponding to UnprotectOwnCertificate().
    /// </summary>
    [UsedImplicitly]
    internal class UnprotectOwnCertificateCommand : ArgumentsActionCommand<VoidObject>
    {
        // === CONSTRUCTION ===

        public UnprotectOwnCertificateCommand([NotNull] CommandLineApplication application,
            [NotNull] CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, null,
                () => VoidObject.Instance)
        {
            application.Description = $@"Unprotect the private key of the given certificate";
        }

        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            parentCommand.AddCommand($@"unprotectOwnCertificate|uoc",
                app => new UnprotectOwnCertificateCommand(app, parentCommand));
        }

        protected override bool ExecuteCommand()
        {
            // Without the option, the sub-id stays an empty string.
            UnprotectOwnCertificate(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, _certificateSubId);
            return true;
        }

        // === BEHAVIOR ===

        protected override void Reset(CommandBase parentCommand)
        {
            // Base reset runs before this command adds its option.
            base.Reset(parentCommand);

            // Option(s)
            AddOption(@"--certificateSubId|-csi <string>",
                "The sub-id of the certificate. Normally an empty string.",
                CommandOptionType.SingleValue,
                (_, option) => _certificateSubId = option.ValueNotNull());

            // An empty usage example is registered.
            AddUsageExample("");
        }

        private void UnprotectOwnCertificate(
            [NotNull] IEasyUAClientServerApplication clientApplication, [NotNull] string certificateSubId)
        {
            // The outcome of TryOperation is not inspected; ExecuteCommand reports true either
            // way.
            TryOperation("Unprotecting own certificate...",
                () => clientApplication.UnprotectOwnCertificate(certificateSubId));
        }

        public const string BasicUsageExample = "";

        /// <summary>
        /// Starts empty and changes only when --certificateSubId is given.
        /// </summary>
        [NotNull] private string _certificateSubId = "";
    }
}
