using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.OperationModel;
using OpcLabs.CommandLine.Commands;
using OpcLabs.CommandLine.Commands.PkiApplicationStoreGroup;
using OpcLabs.EasyOpc.UA;
using OpcLabs.EasyOpc.UA.Application;

#pragma warning disable 1591

namespace OpcCmd.Commands.UAClientApplication
{
    /// <summary>
    /// Manage OPC UA client application.
    /// </summary>
    internal class UAClientApplicationCommand : TargetObjectCommand<IEasyUAClientApplication>
    {

        public UAClientApplicationCommand(
            [NotNull] CommandLineApplication application,
            [NotNull] System.Func<CommandBase, IEasyUAClientApplication> createTargetFunction,
            [NotNull] CommandBase parentCommand,
            int? interactiveUsage)
            : base(application.PassThroughNonNull(nameof(application)), createTargetFunction, parentCommand, null,
                interactiveUsage)
        {
            application.Description = "Manage OPC UA client application";
        }


        /// <summary>
        /// Add this command to the parent command.
        /// </summary>
        public static void AddToParent([NotNull] CommandBase parentCommand)
        {
            // The target comes from the grandparent, which must be a TargetObjectCommand, or the
            // cast throws. The lambda ignores its command argument.
            parentCommand.AddCommand("uaClientApplication|uaca",
                app => new UAClientApplicationCommand(app, command =>
                    ((TargetObjectCommand) parentCommand.ParentCommand!).GetTargetService<IEasyUAClientApplication>(), parentCommand, 0)
                );
        }


        protected override IEnumerable<string>? GetEnterMessageParts()
        {
            // A failure to read the application element must not stop entry into the command. Its
            // exception message is shown instead, prefixed with "*** ".
            var elementResult = ValueResult.PerformOperation(()
                => Target!.GetApplicationElement());
            string elementText = elementResult.Succeeded ? elementResult!.Value.ToString() : "*** " + elementResult.Exception.Message;

            var messageParts = base.GetEnterMessageParts();
            // A null from the base stays null. Otherwise three parts are appended, so parts [P]
            // become [P, "", ": ", elementText].
            return messageParts?.Concat(new [] {"", ": ", elementText});
        }


        protected override void Reset()
        {
            base.Reset();

            // For pkiApplicationStoreGroup
            PkiApplicationStoreGroupCommand.AddToParent(this,
                _ => Target!.ApplicationStoreGroup);
            
            // The action subcommands cast their parent to
            // TargetObjectCommand<IEasyUAClientApplication>, which holds because they are
            // registered here.
            ApplicationIdDictionaryQCommand.AddToParent(this);
            ExportApplicationConfigurationCommand.AddToParent(this);
            ExportApplicationManifestCommand.AddToParent(this);
            ExportRegisteredApplicationCommand.AddToParent(this);
            ExportSecuredApplicationCommand.AddToParent(this);
            FindGdsRegistrationsCommand.AddToParent(this);
            GetApplicationElementCommand.AddToParent(this);
            GetApplicationManifestCommand.AddToParent(this);
            GetCertificateSubjectNameCommand.AddToParent(this);
            GetInstanceCertificateCommand.AddToParent(this);
            ObtainNewCertificateCommand.AddToParent(this);
            RefreshTrustListsCommand.AddToParent(this);
            RegisterToGdsCommand.AddToParent(this);
            RemoveInstanceCertificateCommand.AddToParent(this);
            UnregisterFromGdsCommand.AddToParent(this);
            UpdateGdsRegistrationCommand.AddToParent(this);
        }
    }
}
