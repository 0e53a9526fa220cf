using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;

namespace OpcCmd.Commands.UAClientServerApplication
{
    #region Command: UAClientServerApplication.RemovePrivateKeyPassword
    /// <summary>
    /// Subcommand that removes the private key password for the certificate identified by a sub-id.
    /// </summary>
    internal class RemovePrivateKeyPasswordCommand : ArgumentsActionCommand<VoidObject>
    {
        public const string BasicUsageExample = "";

        public RemovePrivateKeyPasswordCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, createArgumentsFunction: () => VoidObject.Instance)
        {
            application.Description = "Remove the password used to access the private key for given certificate";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("removePrivateKeyPassword|rpkp", app => { new RemovePrivateKeyPasswordCommand(app, parentCommand); });
        }

        protected override bool ExecuteCommand()
        {
            RemovePrivateKeyPassword(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, _certificateSubId);
            return true;
        }

        /// <summary>
        /// Empty by default; --certificateSubId selects a different certificate.
        /// </summary>
        private string _certificateSubId = "";

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            AddOption("--certificateSubId|-csi <string>", "The sub-id of the certificate. Normally an empty string.", CommandOptionType.SingleValue,
                evaluate: (_, option) => _certificateSubId = option.ValueNotNull());

            AddUsageExample("");
        }

        /// <summary>
        /// The application and sub-id must be non-null before the removal is attempted.
        /// </summary>
        private void RemovePrivateKeyPassword(IEasyUAClientServerApplication clientApplication, string certificateSubId)
        {
            Check.RequiresNotNull(clientApplication, nameof(clientApplication));
            Check.RequiresNotNull(certificateSubId, nameof(certificateSubId));

            // Failures are handled by TryOperation; no result object is set either way.
            TryOperation("Removing private key password...", () =>
                clientApplication.RemovePrivateKeyPassword(certificateSubId));
        }
    }
    #endregion
}
