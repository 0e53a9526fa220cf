using JetBrains.Annotations;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Interaction;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;

#pragma warning disable 1591

namespace OpcCmd.Commands.UAClientApplication
{
    /// <summary>
    /// Remove instance certificate.
    /// </summary>
    internal class RemoveInstanceCertificateCommand : ArgumentsActionCommand<VoidObject>
    {

        // ReSharper disable once MemberCanBePrivate.Global
        // ReSharper disable once ConvertToConstant.Global
        public const string BasicUsageExample = "";


        // Current values of command options

        private bool _yes;


        /// <summary>
        /// The command takes no arguments; the factory always supplies VoidObject.Instance.
        /// </summary>
        public RemoveInstanceCertificateCommand(
            [NotNull] CommandLineApplication application,
            [NotNull] CommandBase parentCommand)
            : base(application.PassThroughNonNull(nameof(application)), parentCommand, null,
                () => VoidObject.Instance)
        {
            application.Description = "[GDS] Remove the current application instance certificate";
        }


        /// <summary>
        /// Add this command to the parent command.
        /// </summary>
        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            parentCommand.AddCommand("removeInstanceCertificate|ric",
                app => new RemoveInstanceCertificateCommand(app, parentCommand)
                );
        }


        /// <summary>
        /// Execute command's action.
        /// </summary>
        /// <returns>True if operation succeeded.</returns>
        protected override bool ExecuteCommand()
        {
            RemoveInstanceCertificate(((TargetObjectCommand<IEasyUAClientApplication>) ParentCommand!).Target);
            return true;
        }


        protected override void Reset()
        {
            base.Reset();

            // Configure options
            AddOption("--yes|-y",
                "Suppress prompting for confirmation",
                CommandOptionType.NoValue,
                (_, option) => { _yes = option.HasValue(); }
                );

            AddUsageExample(BasicUsageExample);
        }


        private void RemoveInstanceCertificate([NotNull] IEasyUAClientApplication clientApplication)
        {
            // The prompt is skipped only when --yes was given, which sets _yes through its option
            // callback.
            if (!_yes)
            {
                // Result waits synchronously for the user's answer before anything is removed.
                bool answer = GenericInteraction!.AskYesNo(ServiceProvider!,
                    "This will remove the application instance certificate. Are you sure?").Result;
                // Declining ends the command without touching the certificate, and ExecuteCommand
                // still returns true.
                if (!answer)
                {
                    GenericInteraction.Information(ServiceProvider!, "Operation cancelled by the user.");
                    return;
                }
            }

            // Reached only after the user confirms or when --yes was given.
            TryOperation("Removing instance certificate...", clientApplication.RemoveInstanceCertificate);
        }
    }
}
