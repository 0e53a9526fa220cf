using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.EasyOpc.UA.Application.Extensions;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;

namespace OpcCmd.Commands.UAClientServerApplication
{
    #region Command: UAClientServerApplication.HasPrivateKeyPassword
    /// <summary>
    /// Subcommand that reports whether a non-empty private key password is in use for a
    /// certificate.
    /// </summary>
    internal class HasPrivateKeyPasswordCommand : ArgumentsActionCommand<VoidObject>
    {
        public const string BasicUsageExample = "";

        public HasPrivateKeyPasswordCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, createArgumentsFunction: () => VoidObject.Instance)
        {
            application.Description = "Determine whether a non-empty password is in use for the given certificate";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("hasPrivateKeyPassword|hpkp", app => { new HasPrivateKeyPasswordCommand(app, parentCommand); });
        }

        protected override bool ExecuteCommand()
        {
            HasPrivateKeyPassword(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, _certificateSubId);
            return true;
        }

        /// <summary>
        /// Empty by default, which queries the certificate with the empty sub-id.
        /// </summary>
        private string _certificateSubId = "";

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            AddOption("--certificateSubId|-csi <string>", "The sub-id of the certificate. Normally an empty string.", CommandOptionType.SingleValue,
                evaluate: (_, option) => _certificateSubId = option.ValueNotNull());

            AddUsageExample("");
        }

        private void HasPrivateKeyPassword(IEasyUAClientServerApplication clientApplication, string certificateSubId)
        {
            Check.RequiresNotNull(clientApplication, nameof(clientApplication));
            Check.RequiresNotNull(certificateSubId, nameof(certificateSubId));

            // Starts false, so if the query fails the result reported is false rather than
            // missing.
            var hasPrivateKeyPassword = false;
            TryOperation("Determining whether the certificate has private key password...", () =>
            {
                hasPrivateKeyPassword = clientApplication.HasPrivateKeyPassword(certificateSubId);
            });
            // Set even when TryOperation failed, in which case it still holds the initial false.
            SetResultObject(hasPrivateKeyPassword);
        }
    }
    #endregion
}
