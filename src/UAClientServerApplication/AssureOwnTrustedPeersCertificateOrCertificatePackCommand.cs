// ReSharper disable CheckNamespace
namespace OpcCmd.Commands.UAClientServerApplication
{
    #region Using Directives

    using McMaster.Extensions.CommandLineUtils;

    using OpcCmd.Commands.UA;

    using OpcLabs.BaseLib.Diagnostics;
    using OpcLabs.BaseLib.Internal;
    using OpcLabs.CommandLine;
    using OpcLabs.CommandLine.Commands;
    using OpcLabs.EasyOpc.UA.Application;
    using OpcLabs.EasyOpc.UA.AddressSpace;

    #endregion

    /// <summary>
    /// Subcommand that adds the application's own certificate or certificate pack to its trusted
    /// peers store.
    /// </summary>
    internal class AssureOwnTrustedPeersCertificateOrCertificatePackCommand : ArgumentsActionCommand<VoidObject>
    {
        #region Constants
        public const string BasicUsageExample = "";
        #endregion

        #region Construction
        public AssureOwnTrustedPeersCertificateOrCertificatePackCommand(CommandLineApplication application,
            CommandBase parentCommand) :
            base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, default, () => VoidObject.Instance)
        {
            application.Description = "Assure the presence of the own application certificate or certificate pack in the" +
                " trusted peers";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));
            parentCommand.AddCommand("assureOwnTrustedPeersCertificateOrCertificatePack|aotpcocp",
                (app) => { new AssureOwnTrustedPeersCertificateOrCertificatePackCommand(app, parentCommand); });
        }
        #endregion

        #region Overrides
        /// <summary>
        /// An empty sub-id is the normal case; the null type id leaves the choice of certificate
        /// type to the library.
        /// </summary>
        private string _certificateSubId = "";
        /// <summary>
        /// These fields keep option values between parsing and execution instead of an arguments
        /// object, since the arguments type is VoidObject.
        /// </summary>
        private UANodeId _certificateTypeId = UANodeId.Null;

        protected override bool ExecuteCommand()
        {
            AssureOwnTrustedPeersCertificateOrCertificatePack(
                ((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target,
                _certificateSubId, _certificateTypeId);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            AddOption("--certificateSubId|-csi <string>",
                "The sub-id of the certificate. Normally an empty string.",
                CommandOptionType.SingleValue,
                (_, option) => _certificateSubId = option.ValueNotNull());
            // The getter and setter let the shared helper read the current default and store the
            // parsed node id.
            UACommandParts.CertificateTypeId(this,
                () => _certificateTypeId, (id) => _certificateTypeId = id);

            AddUsageExample(BasicUsageExample);
        }
        #endregion

        #region Auxiliary Methods
        private void AssureOwnTrustedPeersCertificateOrCertificatePack(IEasyUAClientServerApplication clientApplication,
            string certificateSubId, UANodeId certificateTypeId)
        {
            Check.RequiresNotNull(clientApplication, nameof(clientApplication));
            // Both values start non-null and the option handlers assign only non-null values, so
            // these checks guard direct calls.
            Check.RequiresNotNull(certificateSubId, nameof(certificateSubId));
            Check.RequiresNotNull(certificateTypeId, nameof(certificateTypeId));

            TryOperation("Assuring own certificate or certificate pack in trusted peers...",
                () => clientApplication.AssureOwnTrustedPeersCertificateOrCertificatePack(certificateSubId, certificateTypeId));
        }
        #endregion
    }
}
