using McMaster.Extensions.CommandLineUtils;
using OpcLabs.BaseLib.Diagnostics;
using OpcLabs.BaseLib.IO;
using OpcLabs.BaseLib.IO.Utilities;
using OpcLabs.CommandLine;
using OpcLabs.CommandLine.Commands;
using OpcLabs.EasyOpc.UA.Application;
using OpcCmd.Commands;
using OpcLabs.EasyOpc.UA.Application.Extensions;

namespace OpcCmd.Commands.UAClientServerApplication
{
    #region Command: UAClientServerApplication.ExportApplicationConfiguration
    /// <summary>
    /// Subcommand that writes the application configuration to an XML file in the .NET SDK format.
    /// </summary>
    internal class ExportApplicationConfigurationCommand : ArgumentsActionCommand<string>
    {
        public const string BasicUsageExample = "MyApplication";

        public ExportApplicationConfigurationCommand(CommandLineApplication application, CommandBase parentCommand)
            : base(Check.PassThroughNonNull(application, nameof(application)), parentCommand, -1, createArgumentsFunction: () =>
                "Application.Config.xml"
            )
        {
            application.Description = "Export application configuration data to XML file (.NET SDK format; not in OPC UA standard)";
        }

        public static void AddToParent(CommandBase parentCommand)
        {
            Check.RequiresNotNull(parentCommand, nameof(parentCommand));

            parentCommand.AddCommand("exportApplicationConfiguration|eac", app => { new ExportApplicationConfigurationCommand(app, parentCommand); });
        }

        protected override bool ExecuteCommand()
        {
            ExportApplicationConfiguration(((TargetObjectCommand<IEasyUAClientServerApplication>)ParentCommand).Target, CurrentArguments);
            return true;
        }

        protected override void Reset(CommandBase parentCommand)
        {
            base.Reset(parentCommand);

            // WeakChangeExtension applies ".Config.xml" to the given name, so the example
            // "MyApplication" is meant to become "MyApplication.Config.xml".
            AddArgument("file", "Application configuration file name (default extension .Config.xml)", (_, argument) => CurrentArguments = PathUtilities.WeakChangeExtension(argument.ValueNotNull(), ".Config.xml"));

            AddUsageExample(BasicUsageExample);
        }

        /// <summary>
        /// The application and the file path must be non-null; the file is written by the
        /// application object.
        /// </summary>
        private void ExportApplicationConfiguration(IEasyUAClientServerApplication clientApplication, string filePath)
        {
            Check.RequiresNotNull(clientApplication, nameof(clientApplication));
            Check.RequiresNotNull(filePath, nameof(filePath));

            TryOperation("Exporting application configuration to file...", () => clientApplication.ExportApplicationConfigurationToFile(filePath));
        }
    }
    #endregion
}
