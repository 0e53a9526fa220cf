using System.Diagnostics.CodeAnalysis;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.BaseLib.Threading;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;

namespace OpcCmd.Commands.UAClientServerApplication
{
    /// <summary>
    /// Sub-command of a client/server application command; it reads the target from the parent, so
    /// the parent must be a TargetObjectCommand of IEasyUAClientServerApplication or the cast in
    /// ExecuteCommand throws.
    /// </summary>
    internal class GetCertificateSubjectNameCommand : ArgumentsActionCommand<VoidObject>
    {
        #region Private fields

        /// <summary>
        /// Starts empty so that running without --certificateSubId asks for the certificate with an
        /// empty sub-id.
        /// </summary>
        private string _certificateSubId = "";

        #endregion

        #region Public methods

        public const string BasicUsageExample = "";

        public GetCertificateSubjectNameCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(application.PassThroughNonNull(), parentCommand, interactiveUsage: null,
                () => VoidObject.Instance)
        {
            application.Description = "Display certificate subject distinguished name";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            parentCommand.RequiresNotNull(nameof(parentCommand));

            parentCommand.AddCommand("getCertificateSubjectName|gcsn", app => { new GetCertificateSubjectNameCommand(app, parentCommand); });
        }

        #endregion

        #region Protected methods

        protected override bool ExecuteCommand()
        {
            // Returns true even when the operation fails; TryOperation handles and reports the
            // failure itself.
            GetCertificateSubjectName(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, _certificateSubId);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            AddOption("--certificateSubId|-csi <string>", "The sub-id of the certificate. Normally an empty string.",
                CommandOptionType.SingleValue, (_, option) => _certificateSubId = option.ValueNotNull());

            AddUsageExample(BasicUsageExample);
        }

        #endregion

        #region Private methods

        private void GetCertificateSubjectName(IEasyUAClientServerApplication clientApplication, string certificateSubId)
        {
            clientApplication.RequiresNotNull(nameof(clientApplication));
            certificateSubId.RequiresNotNull(nameof(certificateSubId));

            string certificateSubjectName = null;
            // The success flag is discarded, so on failure the result object is set to null rather
            // than skipped.
            _ = TryOperation("Getting certificate subject name...", delegate
            {
                certificateSubjectName = clientApplication.GetCertificateSubjectName(certificateSubId);
            });

            SetResultObject(certificateSubjectName, null);
        }

        #endregion
    }
}
