using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;

namespace OpcCmd.Commands.UAClientServerApplication
{
    #region Command: UAClientServerApplication.SetPrivateKeyPassword
    /// <summary>
    /// Subcommand that associates a private key password with the certificate identified by a
    /// sub-id.
    /// </summary>
    internal class SetPrivateKeyPasswordCommand : ArgumentsActionCommand<VoidObject>
    {
        public const string BasicUsageExample = "";

        public SetPrivateKeyPasswordCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, createArgumentsFunction: () => VoidObject.Instance)
        {
            application.Description = "Set the password used to access the private key for given certificate";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("setPrivateKeyPassword|spkp", app => { new SetPrivateKeyPasswordCommand(app, parentCommand); });
        }

        protected override bool ExecuteCommand()
        {
            SetPrivateKeyPassword(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, _certificateSubId, _privateKeyPassword);
            return true;
        }

        /// <summary>
        /// Empty by default, which selects the certificate with the empty sub-id.
        /// </summary>
        private string _certificateSubId = "";

        private string _privateKeyPassword = "";

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // The password is a positional argument; it starts empty and is replaced by the
            // argument's value when one is given.
            AddArgument("privateKeyPassword", "The private key password to be associated with the given certificate",
                reset: (_, argument) => _privateKeyPassword = "",
                evaluateFunction: (_, argument) => _privateKeyPassword = argument.ValueNotNull()
            );

            AddOption("--certificateSubId|-csi <string>", "The sub-id of the certificate. Normally an empty string.", CommandOptionType.SingleValue,
                evaluate: (_, option) => _certificateSubId = option.ValueNotNull());

            AddUsageExample("");
        }

        /// <summary>
        /// Both the application and the sub-id must be non-null; the password itself is not checked
        /// here.
        /// </summary>
        private void SetPrivateKeyPassword(IEasyUAClientServerApplication clientApplication, string certificateSubId, string privateKeyPassword)
        {
            Check.RequiresNotNull(clientApplication, nameof(clientApplication));
            Check.RequiresNotNull(certificateSubId, nameof(certificateSubId));

            // Failures are handled by TryOperation, so this command produces no result object.
            TryOperation("Setting private key password...", () =>
                clientApplication.SetPrivateKeyPassword(certificateSubId, privateKeyPassword));
        }
    }
    #endregion
}
