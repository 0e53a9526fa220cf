using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.EasyOpc.UA.Application.Extensions;

namespace OpcCmd.Commands.UAClientServerApplication
{
    #region Command: UAClientServerApplication.GetCertificateSubjectNameDictionary
    /// <summary>
    /// Subcommand that shows the subject name for every certificate sub-id of the application.
    /// </summary>
    internal class GetCertificateSubjectNameDictionaryCommand : ArgumentsActionCommand<VoidObject>
    {
        public const string BasicUsageExample = "";

        public GetCertificateSubjectNameDictionaryCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, createArgumentsFunction: () => VoidObject.Instance)
        {
            application.Description = "Display certificate subject names corresponding to all application certificate sub-ids";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("getCertificateSubjectNameDictionary|gcsnd", app => { new GetCertificateSubjectNameDictionaryCommand(app, parentCommand); });
        }

        protected override bool ExecuteCommand()
        {
            GetCertificateSubjectNameDictionary(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            AddUsageExample("");
        }

        private void GetCertificateSubjectNameDictionary(IEasyUAClientServerApplication clientApplication)
        {
            Check.RequiresNotNull(clientApplication, nameof(clientApplication));

            // Remains null if the query fails, and that null is then passed as the result.
            System.Collections.Generic.IReadOnlyDictionary<string, string> certificateSubjectNameDictionary = null;
            TryOperation("Getting certificate subject name dictionary...", () =>
            {
                certificateSubjectNameDictionary = clientApplication.GetCertificateSubjectNameDictionary();
            });
            // Runs whether or not the operation succeeded, so a failure yields a null result.
            SetResultObject(certificateSubjectNameDictionary);
        }
    }
    #endregion
}
