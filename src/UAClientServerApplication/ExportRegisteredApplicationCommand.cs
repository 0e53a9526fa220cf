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
    /// The argument type is the output file path, defaulting to "RegisteredApplication.xml" when no
    /// file argument is given.
    /// </summary>
    internal class ExportRegisteredApplicationCommand : ArgumentsActionCommand<string>
    {
        #region Public methods

        public const string BasicUsageExample = "MyRegistered";

        public ExportRegisteredApplicationCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(application.PassThroughNonNull(), parentCommand, interactiveUsage: -1,
                () => "RegisteredApplication.xml")
        {
            application.Description = "Export registration data to XML file (RegisteredApplication schema; not in OPC UA standard)";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            parentCommand.RequiresNotNull(nameof(parentCommand));

            parentCommand.AddCommand("exportRegisteredApplication|era", app => { new ExportRegisteredApplicationCommand(app, parentCommand); });
        }

        #endregion

        #region Protected methods

        protected override bool ExecuteCommand()
        {
            ExportRegisteredApplication(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, CurrentArguments);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // As in the secured export, "MyRegistered" becomes "MyRegistered.xml" while an
            // explicit extension is kept.
            AddArgument("file", "Registered application file name (default extension .xml)",
                (_, argument) => CurrentArguments = PathUtilities.WeakChangeExtension(argument.ValueNotNull(), ".xml"));

            AddUsageExample(BasicUsageExample);
        }

        #endregion

        #region Private methods

        private void ExportRegisteredApplication(IEasyUAClientServerApplication clientApplication, string filePath)
        {
            clientApplication.RequiresNotNull(nameof(clientApplication));
            filePath.RequiresNotNull(nameof(filePath));

            // Errors from writing the file are reported by TryOperation and do not change the
            // command's return value.
            _ = TryOperation("Exporting registered application to file...", () => clientApplication.ExportRegisteredApplicationToFile(filePath));
        }

        #endregion
    }
}
