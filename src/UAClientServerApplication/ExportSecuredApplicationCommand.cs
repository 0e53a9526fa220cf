using System.Diagnostics.CodeAnalysis;
using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.IO.Utilities;
using OpcLabs.BaseLib.Threading;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;
using OpcLabs.EasyOpc.UA.Application.Extensions;

namespace OpcCmd.Commands.UAClientServerApplication
{
    /// <summary>
    /// The argument type is the output file path; when no file argument is given it defaults to
    /// "SecuredApplication.xml".
    /// </summary>
    internal class ExportSecuredApplicationCommand : ArgumentsActionCommand<string>
    {
        #region Public methods

        public const string BasicUsageExample = "MySecured";

        public ExportSecuredApplicationCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(application.PassThroughNonNull(), parentCommand, interactiveUsage: -1,
                () => "SecuredApplication.xml")
        {
            application.Description = "Export security settings to XML file ([UA] Part 6, Annex \"Security settings management\")";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            parentCommand.RequiresNotNull(nameof(parentCommand));

            parentCommand.AddCommand("exportSecuredApplication|esa", app => { new ExportSecuredApplicationCommand(app, parentCommand); });
        }

        #endregion

        #region Protected methods

        protected override bool ExecuteCommand()
        {
            ExportSecuredApplication(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, CurrentArguments);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // A name without an extension gets ".xml", so "MySecured" writes "MySecured.xml"; a
            // name that already has an extension is kept as given.
            AddArgument("file", "Secured application file name (default extension .xml)",
                (_, argument) => CurrentArguments = PathUtilities.WeakChangeExtension(argument.ValueNotNull(), ".xml"));

            AddUsageExample(BasicUsageExample);
        }

        #endregion

        #region Private methods

        private void ExportSecuredApplication(IEasyUAClientServerApplication clientApplication, string filePath)
        {
            clientApplication.RequiresNotNull(nameof(clientApplication));
            filePath.RequiresNotNull(nameof(filePath));

            // Nothing is returned on success; the file on disk is the only result.
            _ = TryOperation("Exporting secured application to file...", () => clientApplication.ExportSecuredApplicationToFile(filePath));
        }

        #endregion
    }
}
