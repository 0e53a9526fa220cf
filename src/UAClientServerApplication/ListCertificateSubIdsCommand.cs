using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Collections.Specialized;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.Internal;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;

namespace OpcCmd.Commands.UAClientServerApplication
{
    #region Command: UAClientServerApplication.ListCertificateSubIds
    /// <summary>
    /// Subcommand that finds and shows all certificate sub-ids of the application.
    /// </summary>
    internal class ListCertificateSubIdsCommand : ArgumentsActionCommand<VoidObject>
    {
        public const string BasicUsageExample = "";

        public ListCertificateSubIdsCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, createArgumentsFunction: () => VoidObject.Instance)
        {
            application.Description = "Find and display all application certificate sub-ids";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("listCertificateSubIds|lcsi", app => { new ListCertificateSubIdsCommand(app, parentCommand); });
        }

        protected override bool ExecuteCommand()
        {
            ListCertificateSubIds(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            AddUsageExample("");
        }

        private void ListCertificateSubIds(IEasyUAClientServerApplication clientApplication)
        {
            Check.RequiresNotNull(clientApplication, nameof(clientApplication));

            // Stays null when listing fails; the null is still passed to SetResultObject below.
            StringSet certificateSubIdSet = null;
            TryOperation("Listing certificate sub-ids...", () =>
            {
                certificateSubIdSet = clientApplication.ListCertificateSubIds();
            });
            // Not guarded by the TryOperation outcome, unlike the type-element listing command.
            SetResultObject(certificateSubIdSet);
        }
    }
    #endregion
}
