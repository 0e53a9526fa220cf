using McMaster.Extensions.CommandLineUtils;
using OpcCmd.Commands.UA;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.AddressSpace;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.EasyOpc.UA.Application.Extensions;

namespace OpcCmd.Commands.UAClientServerApplication
{
    /// <summary>
    /// Protect the private key of the given certificate or certificate pack.
    /// </summary>
    internal class ProtectOwnCertificateOrCertificatePackCommand : ArgumentsActionCommand<VoidObject>
    {
        #region // Usage examples
        public const string BasicUsageExample = @"";
        #endregion

        #region Constructors
        public ProtectOwnCertificateOrCertificatePackCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(
                Check.PassThroughNonNull(application, nameof(application)),
                parentCommand,
                null,
                () => VoidObject.Instance
                )
        {
            application.Description = @"Protect the private key of the given certificate or certificate pack";
        }
        #endregion

        #region // Parent (static) methods
        /// <summary>
        /// Adds a command as a sub-command to this command.
        /// </summary>
        /// <param name="parentCommand">The parent command to add this command as a child to.</param>
        /// <remarks>
        /// This method makes the command shallow, since it creates the instance directly with the 'application' parent only.
        /// In many cases, it is enough for simple commands, needing no initialization - which is done on-demand in
        /// the OnCommandStart method.
        /// </remarks>
        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("protectOwnCertificateOrCertificatePack|pococp",
                app => { new ProtectOwnCertificateOrCertificatePackCommand(app, parentCommand); }
            );
        }
        #endregion

        #region // Protected methods
        /// <summary>
        /// Same cast assumption as the other commands; always returns true, even when the
        /// protection failed and was only reported.
        /// </summary>
        protected override bool ExecuteCommand()
        {
            ProtectOwnCertificateOrCertificatePack(
                ((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target,
                _certificateSubId,
                _certificateTypeId,
                _newPrivateKeyPassword
                );
            return true;
        }
        #endregion

        #region // Protected & private methods
        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            #region // Arguments
            // The first handler resets the password to empty and the second takes the given value;
            // the help text asks for a non-empty password, though an empty one is not checked
            // here.
            AddArgument("newPrivateKeyPassword", "A non-empty password to use for protection of the certificate's private key", (application, argument) => _newPrivateKeyPassword = "",
                (application, argument) => _newPrivateKeyPassword = argument.ValueNotNull()
                );
            #endregion
            
            #region // Options
            AddOption(@"--certificateSubId|-csi <string>", @"The sub-id of the certificate. Normally an empty string.",
                CommandOptionType.SingleValue,
                (_, option) => _certificateSubId = option.ValueNotNull()
                );
            // The type id starts as null; the shared part sets it to the null ID when it is
            // registered, so leaving the option out still passes the non-null check below.
            UACommandParts.CertificateTypeId(this, () => _certificateTypeId, id => _certificateTypeId = id);
            #endregion

            #region // Usage examples
            AddUsageExample(BasicUsageExample);
            #endregion
        }

        /// <summary>
        /// The new password is passed on unchecked, unlike the sub-id and type id.
        /// </summary>
        private void ProtectOwnCertificateOrCertificatePack(IEasyUAClientServerApplication clientApplication,
            string certificateSubId, UANodeId certificateTypeId, string newPrivateKeyPassword)
        {
            Check.RequiresNotNull(clientApplication, "clientApplication");
            Check.RequiresNotNull(certificateSubId, "certificateSubId");
            Check.RequiresNotNull(certificateTypeId, "certificateTypeId");

            // The result of TryOperation is ignored because nothing follows the operation here.
            TryOperation(@"Protecting own certificate or certificate pack...", () => clientApplication.ProtectOwnCertificateOrCertificatePack(certificateSubId, certificateTypeId, newPrivateKeyPassword));
        }
        #endregion

        private UANodeId _certificateTypeId;
        private string _certificateSubId = "";
        private string _newPrivateKeyPassword = "";
    }
}
